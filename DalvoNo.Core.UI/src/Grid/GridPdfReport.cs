/*
 * Turns a grid's export columns and rows into a multi-page PDF table. Write chooses the page size
 * from the column count and widths, and Distribute fixes the column widths in points. BuildBlocks
 * flattens the rows into group bands and records, and BuildTotals collects summary texts. One
 * top-to-bottom pass then draws each block, starting a new page (band plus repeated column
 * headers) whenever the next block would cross into the footer zone. Footers come last, once every
 * page exists, so each can show its number out of the total. Here y grows down the page from the
 * top margin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Generates a paginated, branded table report (PDF) from a data grid.
///
/// <para>A grid has many columns, multiple rows per page, repeating column headers, group
/// bands and totals, and switches to landscape when the columns are wide. It draws with the
/// <see cref="PdfWriter"/> primitives and the brand monogram.</para>
/// </summary>
internal static class GridPdfReport
{
    private const double Margin = 34;       // page margin
    private const double BandHeight = 58;   // brand band height on page 1
    /// <summary>
    /// Height of the thin repeat band drawn on every page after the first.
    /// </summary>
    private const double BandHeightNext = 26;
    /// <summary>
    /// Also used as the height of the totals row and as the monogram size in the first-page band.
    /// </summary>
    private const double HeaderRowHeight = 21;
    private const double RowHeight = 15.5;
    private const double GroupRowHeight = 18;
    private const double FooterHeight = 26;
    private const double CellPad = 4;
    private const double BodyFont = 8.0;
    private const double HeadFont = 8.0;
    /// <summary>
    /// Applied twice: as a floor when summing widths to choose the orientation, and as the floor in
    /// Distribute.
    /// </summary>
    private const double MinColumnWidth = 34;

    // ── Brand palette ───────────────────────────────────────────────────
    private static readonly PdfColor Green = PdfColor.Rgb(0x03, 0x8E, 0x2A);
    private static readonly PdfColor GreenDeep = PdfColor.Rgb(0x02, 0x55, 0x19);
    private static readonly PdfColor GreenTint = PdfColor.Rgb(0xEA, 0xFB, 0xF0);
    private static readonly PdfColor White = PdfColor.Rgb(0xFF, 0xFF, 0xFF);
    private static readonly PdfColor WhiteSoft = PdfColor.Rgb(0xD8, 0xF2, 0xE1);
    private static readonly PdfColor Ink = PdfColor.Rgb(0x1F, 0x1F, 0x1F);
    private static readonly PdfColor InkSoft = PdfColor.Rgb(0x6B, 0x6B, 0x6B);
    private static readonly PdfColor Zebra = PdfColor.Rgb(0xF7, 0xF9, 0xF8);
    private static readonly PdfColor Hairline = PdfColor.Rgb(0xE4, 0xE9, 0xE6);

    /// <summary>
    /// One paginatable unit: a group band when IsGroup is set (Key and Count filled), otherwise a
    /// single record in Record.
    /// </summary>
    private struct Block
    {
        public bool IsGroup;
        public string Key;
        public int Count;
        public object? Record;
    }

    /// <summary>
    /// Entry point; rows may be null, which yields header, empty-table message and footers only.
    /// </summary>
    public static void Write(SpDataGrid grid, string path)
    {
        var columns = grid.GetExportColumns();
        var rows = grid.ExportRows;
        var culture = CultureInfo.CurrentCulture;

        string title = string.IsNullOrEmpty(grid.ExportTitle) ? "Rapport" : grid.ExportTitle!;

        // ── Page orientation: a wide table wants landscape; a table that fits
        //    comfortably in portrait is printed that way. ──
        double contentWidth = 0;
        // Example: four columns of 100 px sum to 400, and with at most five columns that stays
        // under 520, so the page is A4 portrait.
        for (int i = 0; i < columns.Count; i++) contentWidth += Math.Max(columns[i].ActualWidth, MinColumnWidth);

        double pageW, pageH;
        // Checked in this order, so more than 11 columns always selects A3 even when narrow, and 6
        // to 11 columns select A4 landscape whatever their width; sizes are in points.
        if (columns.Count > 11)      { pageW = 1191; pageH = 842; }   // A3 landscape — very wide tables
        else if (columns.Count > 5 || contentWidth > 520) { pageW = 842; pageH = 595; } // A4 landscape
        else                         { pageW = 595; pageH = 842; }    // A4 portrait

        var pdf = new PdfWriter(pageW, pageH);
        // Example: A4 landscape gives 842 - 68 = 774 points of table width.
        double usable = pageW - Margin * 2;

        var widths = Distribute(columns, usable);
        var offsets = new double[columns.Count];
        double run = Margin;
        // Offsets are cumulative left edges starting at the margin; widths 100 and 50 give offsets
        // 34 and 134.
        for (int i = 0; i < columns.Count; i++) { offsets[i] = run; run += widths[i]; }

        var totals = BuildTotals(grid, columns);
        var blocks = BuildBlocks(grid, rows, culture);
        // Counts raw rows, not blocks, so group bands never inflate the "lignes" figure in the
        // band.
        int rowCount = rows?.Count ?? 0;

        // Lowest y a block may reach; the strip below is reserved for the footer.
        double bottom = pageH - Margin - FooterHeight;

        double y = 0;
        bool first = true;
        // The closure writes the shared y and first; the first call draws the full band, later
        // calls the thin one, and it must run before any row because y starts at 0.
        Action newPage = () =>
        {
            pdf.NewPage();
            y = DrawBand(pdf, title, grid, rowCount, usable, first);
            y = DrawColumnHeaders(pdf, columns, widths, offsets, y, usable);
            first = false;
        };

        newPage();

        int stripe = 0;
        foreach (var block in blocks)
        {
            if (block.IsGroup)
            {
                // A group band needs room for itself and one row, so a band is never left alone at
                // the bottom of a page.
                if (y + GroupRowHeight + RowHeight > bottom) newPage();
                y = DrawGroupBand(pdf, block.Key, block.Count, y, usable);
                // Restarting the stripe leaves the first row under each band unshaded.
                stripe = 0;
            }
            else
            {
                if (y + RowHeight > bottom) { newPage(); stripe = 0; }
                // Post-increment: rows with an odd stripe value get the zebra fill.
                DrawRow(pdf, columns, widths, offsets, block.Record!, y, usable, stripe++, culture);
                y += RowHeight;
            }
        }

        if (rowCount == 0)
        {
            // Drawn under the column headers on the first page when there are no rows at all.
            pdf.Text("Aucune ligne à afficher.", Margin + CellPad, usable, y + 14, 9, false, InkSoft, PdfAlign.Left);
            y += 26;
        }

        // ── Totals: only when at least one column has a total set. ──
        if (totals is not null)
        {
            // The totals row is as tall as a header row; if it would cross the footer zone it
            // moves to a fresh page with its own band and headers.
            if (y + HeaderRowHeight > bottom) newPage();
            DrawTotals(pdf, columns, widths, offsets, totals, y, usable);
        }

        // Needs the final page count, so it revisits every page only after all content is drawn.
        DrawFooters(pdf, title, pageW, pageH);
        pdf.Save(path);
    }

    // ── Columns → fixed widths ────────────────────────────────────────

    /// <summary>
    /// Fits the grid's pixel widths into the printable width, in points.
    ///
    /// <para>Every column is given at least <see cref="MinColumnWidth"/> before scaling, then
    /// scaled proportionally so the whole table fits; columns that fall below the minimum are
    /// raised back to it, taking the slack from the wider columns.</para>
    /// </summary>
    private static double[] Distribute(List<GridColumn> columns, double usable)
    {
        int n = columns.Count;
        double[] widths = new double[n];
        // No columns gives an empty width array.
        if (n == 0) return widths;

        double total = 0;
        for (int i = 0; i < n; i++) { widths[i] = Math.Max(columns[i].ActualWidth, MinColumnWidth); total += widths[i]; }

        if (total <= 0)
        {
            for (int i = 0; i < n; i++) widths[i] = usable / n;
            return widths;
        }

        // Proportional first, floor the minimum, then give the slack back.
        for (int i = 0; i < n; i++) widths[i] = widths[i] / total * usable;

        // Deficit is how far floored columns fall short of the minimum; surplus is how far the
        // others exceed it.
        double deficit = 0, surplus = 0;
        for (int i = 0; i < n; i++)
        {
            if (widths[i] < MinColumnWidth) deficit += MinColumnWidth - widths[i];
            else surplus += widths[i] - MinColumnWidth;
        }

        if (deficit > 0 && surplus > 0)
        {
            // Example with usable 527 and scaled widths 20, 200 and 307: deficit 14, surplus 166 +
            // 273 = 439, so the wider columns lose about 5.29 and 8.71 and the total stays 527.
            // When deficit exceeds surplus, keep caps at 1, every column ends at the minimum and
            // the table is wider than usable.
            double keep = Math.Min(1.0, deficit / surplus);
            for (int i = 0; i < n; i++)
            {
                if (widths[i] < MinColumnWidth) widths[i] = MinColumnWidth;
                else widths[i] -= (widths[i] - MinColumnWidth) * keep;
            }
        }

        return widths;
    }

    // ── Sections ──────────────────────────────────────────────────────

    /// <summary>
    /// Draws the brand band and returns the y position where the column headers must start.
    /// Page 1 uses the full band (title + logo + branding + context); continuation pages use a
    /// thin repeat band carrying the title and the company name.
    /// </summary>
    private static double DrawBand(PdfWriter pdf, string title, SpDataGrid grid, int rowCount, double usable, bool firstPage)
    {
        double bandH = firstPage ? BandHeight : BandHeightNext;
        pdf.FillRoundRect(Margin, Margin, usable, bandH, 8, Green);

        // Falls back to "DalvoNo" when the branding name is null or empty.
        string company = string.IsNullOrEmpty(GridReportBranding.AppName) ? "DalvoNo" : GridReportBranding.AppName!;

        if (!firstPage)
        {
            // The title leaves 140 points on the right for the company name; the baseline sits 4
            // points below the band's middle.
            pdf.Text(title, Margin + 12, usable - 140, Margin + BandHeightNext / 2 + 4, 10, true, White, PdfAlign.Left);
            pdf.Text(company, Margin + usable - 12 - 120, 120, Margin + BandHeightNext / 2 + 4, 9, false, WhiteSoft, PdfAlign.Right);
            // Continuation pages leave a 10-point gap under the band; the first page leaves 12.
            return Margin + bandH + 10;
        }

        double mono = HeaderRowHeight;
        double monoX = Margin + 15;
        // Centres the monogram vertically: Margin + 29 - 10.
        double monoY = Margin + BandHeight / 2 - 10;
        pdf.Monogram(monoX, monoY, mono, White);
        double monoW = PdfWriter.MonogramWidth(mono);

        double textX = monoX + monoW + 13;
        double rightW = 150;
        // Text width is whatever remains between the monogram's right edge and the 150-point right
        // column.
        double textW = usable - (textX - Margin) - rightW;

        pdf.Text(title, textX, textW, Margin + 26, 15, true, White, PdfAlign.Left);

        // The subtitle line is skipped when neither branding value has text.
        string sub = Join(GridReportBranding.Officine, GridReportBranding.Contexte);
        if (!string.IsNullOrEmpty(sub)) pdf.Text(sub, textX, textW, Margin + 43, 8.5, false, WhiteSoft, PdfAlign.Left);

        double rightX = Margin + usable - rightW - 12;
        pdf.Text(company, rightX, rightW, Margin + 22, 11, true, White, PdfAlign.Right);
        // Stamped with the local time at generation, in the current culture.
        pdf.Text("Généré le " + DateTime.Now.ToString("dd/MM/yyyy à HH:mm", CultureInfo.CurrentCulture),
                 rightX, rightW, Margin + 36, 7.5, false, WhiteSoft, PdfAlign.Right);
        // Zero and one both take the singular "ligne".
        pdf.Text(rowCount.ToString("N0", CultureInfo.CurrentCulture) + (rowCount > 1 ? " lignes" : " ligne"),
                 rightX, rightW, Margin + 48, 7.5, false, WhiteSoft, PdfAlign.Right);

        return Margin + bandH + 12;
    }

    /// <summary>Column header row: a green tint band with the header (or display name) labels.</summary>
    private static double DrawColumnHeaders(PdfWriter pdf, List<GridColumn> columns, double[] widths, double[] offsets,
                                            double y, double usable)
    {
        pdf.FillRect(Margin, y, usable, HeaderRowHeight, GreenTint);
        for (int i = 0; i < columns.Count; i++)
        {
            double cx = offsets[i] + CellPad;
            // Text is inset by CellPad on each side, so a 34-point column leaves 26 points for
            // text.
            double cw = widths[i] - CellPad * 2;
            pdf.Text(GridExporter.Header(columns[i]), cx, cw, y + 14, HeadFont, true,
                     GreenDeep, Alignment(columns[i]));
        }
        // A green rule under the headers marks where the body starts.
        pdf.Line(Margin, y + HeaderRowHeight, Margin + usable, y + HeaderRowHeight, Green, 0.9);
        return y + HeaderRowHeight;
    }

    private static void DrawRow(PdfWriter pdf, List<GridColumn> columns, double[] widths, double[] offsets,
                                object record, double y, double usable, int stripe, CultureInfo culture)
    {
        if (stripe % 2 == 1) pdf.FillRect(Margin, y, usable, RowHeight, Zebra);

        for (int i = 0; i < columns.Count; i++)
        {
            string text = GridExporter.CellText(columns[i], record, culture);
            // Empty cells draw nothing, but the row keeps its stripe and hairline.
            if (string.IsNullOrEmpty(text)) continue;

            double cx = offsets[i] + CellPad;
            double cw = widths[i] - CellPad * 2;
            pdf.Text(text, cx, cw, y + 10.5, BodyFont, false, Ink, Alignment(columns[i]));
        }

        // A hairline under each row separates records.
        pdf.Line(Margin, y + RowHeight, Margin + usable, y + RowHeight, Hairline, 0.4);
    }

    /// <summary>A group band: the group key and its row count.</summary>
    private static double DrawGroupBand(PdfWriter pdf, string? key, int count, double y, double usable)
    {
        pdf.FillRect(Margin, y, usable, GroupRowHeight, GreenTint);
        pdf.Line(Margin, y, Margin + usable, y, Green, 0.6);
        // The key gets the width minus 90 points, which hold the right-aligned row count; a null
        // or empty key shows "(vide)".
        pdf.Text((string.IsNullOrEmpty(key) ? "(vide)" : key), Margin + CellPad, usable - 90,
                 y + 12.5, 8.5, true, GreenDeep, PdfAlign.Left);
        pdf.Text(count.ToString("N0", CultureInfo.CurrentCulture) + (count > 1 ? " lignes" : " ligne"),
                 Margin + usable - 90 - CellPad, 90, y + 12.5, 7.5, false, GreenDeep, PdfAlign.Right);
        return y + GroupRowHeight;
    }

    private static void DrawTotals(PdfWriter pdf, List<GridColumn> columns, double[] widths, double[] offsets,
                                   Dictionary<GridColumn, string> totals, double y, double usable)
    {
        pdf.FillRect(Margin, y, usable, HeaderRowHeight, GreenTint);
        pdf.Line(Margin, y, Margin + usable, y, Green, 1.0);

        bool labelled = false;
        for (int i = 0; i < columns.Count; i++)
        {
            // Totals are looked up by column object, so only columns returned by BuildTotals show
            // a value.
            if (totals.TryGetValue(columns[i], out string text))
            {
                double cx = offsets[i] + CellPad;
                double cw = widths[i] - CellPad * 2;
                pdf.Text(text, cx, cw, y + 14, HeadFont, true, GreenDeep, Alignment(columns[i]));
            }
            else if (!labelled)
            {
                // The first column without a total takes the TOTAL caption.
                double cx = offsets[i] + CellPad;
                double cw = widths[i] - CellPad * 2;
                // Only the first column without a total gets the caption; when every column has a
                // total, no caption appears.
                pdf.Text("TOTAL", cx, cw, y + 14, HeadFont, true, GreenDeep, PdfAlign.Left);
                labelled = true;
            }
        }
    }

    private static void DrawFooters(PdfWriter pdf, string title, double pageW, double pageH)
    {
        string company = string.IsNullOrEmpty(GridReportBranding.AppName) ? "DalvoNo" : GridReportBranding.AppName!;
        string left = Join(company, title);
        double usable = pageW - Margin * 2;
        // Example on A4 portrait: baseline 842 - 34 - 8 = 800 and rule at 788, below the content
        // limit of 782.
        double footerBaseline = pageH - Margin - CellPad * 2;

        for (int p = 0; p < pdf.PageCount; p++)
        {
            pdf.SelectPage(p);
            pdf.Line(Margin, footerBaseline - CellPad * 3, Margin + usable, footerBaseline - CellPad * 3, Hairline, 0.5);
            pdf.Text(left, Margin, usable - 110, footerBaseline, 7.5, false, InkSoft, PdfAlign.Left);
            // Page numbers are shown 1-based out of the final count.
            pdf.Text("Page " + (p + 1) + " / " + pdf.PageCount, Margin + usable - 110, 110,
                     footerBaseline, 7.5, false, InkSoft, PdfAlign.Right);
        }
    }

    // ── Blocks (group bands + records) ────────────────────────────────

    /// <summary>Flattens the rows into paginatable blocks. Group bands are emitted when the grid has a group column.</summary>
    private static List<Block> BuildBlocks(SpDataGrid grid, IList? rows, CultureInfo culture)
    {
        var blocks = new List<Block>();
        if (rows is null || rows.Count == 0) return blocks;

        // When the grid has no group column, records keep their input order with no bands.
        var sort = grid.GroupColumn;
        if (sort is null)
        {
            foreach (var r in rows) blocks.Add(new Block { Record = r });
            return blocks;
        }

        // Keys that compare equal under the current culture fall into one bucket; order remembers
        // each distinct key once.
        var buckets = new Dictionary<string, List<object>>(StringComparer.CurrentCulture);
        var order = new List<string>();
        foreach (var r in rows)
        {
            // A null display text becomes the empty key, later shown as "(vide)".
            string key = sort.GetDisplayText(r, culture) ?? string.Empty;
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<object>();
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(r);
        }

        // Groups come out sorted by key, while rows inside each group keep their input order.
        order.Sort(StringComparer.CurrentCulture);
        foreach (var key in order)
        {
            var bucket = buckets[key];
            blocks.Add(new Block { IsGroup = true, Key = key, Count = bucket.Count });
            foreach (var r in bucket) blocks.Add(new Block { Record = r });
        }

        return blocks;
    }

    private static Dictionary<GridColumn, string>? BuildTotals(SpDataGrid grid, List<GridColumn> columns)
    {
        Dictionary<GridColumn, string>? totals = null;
        foreach (var column in columns)
        {
            // Columns without a summary type, or whose summary text is empty, get no total cell.
            if (column.SummaryType == GridSummaryType.None) continue;
            string text = grid.GetSummaryText(column);
            if (string.IsNullOrEmpty(text)) continue;

            // Strip a short leading prefix, so the cell shows only the value.
            int space = text.IndexOf(' ');
            // Drops a prefix of one to four characters ending in the first space; "Moy 12,5"
            // becomes "12,5", while "Somme: 12" stays whole because its space is at index 6.
            if (space is > 0 and <= 4) text = text.Substring(space + 1);

            // Created on the first total found, so a null result means no totals row is drawn.
            totals ??= new Dictionary<GridColumn, string>();
            totals[column] = text;
        }
        return totals;
    }

    /// <summary>
    /// Any alignment other than right or center, such as justify, maps to left.
    /// </summary>
    private static PdfAlign Alignment(GridColumn column) => column.TextAlignment switch
    {
        TextAlignment.Right => PdfAlign.Right,
        TextAlignment.Center => PdfAlign.Center,
        _ => PdfAlign.Left,
    };

    // ── Small shared formatter ────────────────────────────────────────

    private static string Join(string? left, string? right)
    {
        // Joins two parts with a spaced middle dot; when one part is empty the other is returned
        // alone, and both empty give the empty string.
        if (string.IsNullOrEmpty(left)) return right ?? string.Empty;
        if (string.IsNullOrEmpty(right)) return left!;
        return left + "  ·  " + right;
    }
}
