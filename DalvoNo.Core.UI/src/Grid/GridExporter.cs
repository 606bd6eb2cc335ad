using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Exports de la grille (CSV, classeur Excel, PDF) et textes communs aux copies : colonnes
/// exportables et lignes de données de la vue filtrée (<see cref="SpDataGrid.ExportRows"/>).
/// </summary>
internal static class GridExporter
{
    /// <summary>Titre de colonne : l'entête, sinon le chemin de la valeur.</summary>
    public static string Header(GridColumn column)
        => string.IsNullOrEmpty(column.HeaderText) ? column.MappingName ?? string.Empty : column.HeaderText;

    /// <summary>Texte d'une cellule tel qu'affiché ; une case à cocher donne son état.</summary>
    public static string CellText(GridColumn column, object record, CultureInfo culture)
    {
        if (column is GridCheckBoxColumn cb) return cb.GetChecked(record)?.ToString() ?? string.Empty;
        return column.GetDisplayText(record, culture) ?? string.Empty;
    }

    /// <summary>CSV au séparateur de liste de la culture (« ; » en français), UTF-8 avec BOM pour Excel.</summary>
    public static void ExportCsv(SpDataGrid grid, string path)
    {
        var culture = grid.Culture;
        string sep = culture.TextInfo.ListSeparator;
        var columns = grid.GetExportColumns();
        var sb = new StringBuilder();
        sb.AppendJoin(sep, columns.Select(c => Csv(Header(c), sep))).Append("\r\n");
        foreach (var record in Rows(grid))
            sb.AppendJoin(sep, columns.Select(c => Csv(CellText(c, record, culture), sep))).Append("\r\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>Classeur d'une feuille : ligne d'entêtes, puis les montants en nombres et le reste en texte.</summary>
    public static void ExportXlsx(SpDataGrid grid, string path)
    {
        var culture = grid.Culture;
        var columns = grid.GetExportColumns();
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        sheet.Append("<row>");
        foreach (var c in columns) sheet.Append(InlineText(Header(c)));
        sheet.Append("</row>");
        foreach (var record in Rows(grid))
        {
            sheet.Append("<row>");
            foreach (var c in columns)
            {
                double? n = c is GridNumericColumn ? c.GetNumeric(record) : null;
                sheet.Append(n.HasValue
                    ? "<c><v>" + n.Value.ToString("R", CultureInfo.InvariantCulture) + "</v></c>"
                    : InlineText(CellText(c, record, culture)));
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");

        string sheetName = SecurityElement.Escape(string.IsNullOrEmpty(grid.ExportTitle) ? "Export"
            : grid.ExportTitle.Length > 31 ? grid.ExportTitle.Substring(0, 31) : grid.ExportTitle);
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
            + "</Types>");
        Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
            + "</Relationships>");
        Entry(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
            + "<sheets><sheet name=\"" + sheetName + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Entry(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
            + "</Relationships>");
        Entry(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
    }

    public static void ExportPdf(SpDataGrid grid, string path) => GridPdfReport.Write(grid, path);

    private static IEnumerable<object> Rows(SpDataGrid grid)
        => grid.ExportRows is IList rows ? rows.Cast<object>() : Enumerable.Empty<object>();

    private static string Csv(string text, string sep)
        => text.Contains(sep) || text.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;

    private static string InlineText(string text)
        => "<c t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(text) + "</t></is></c>";

    private static void Entry(ZipArchive zip, string name, string xml)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(xml);
    }
}
