/*
 * Checks PdfWriter by drawing a small two-page grid report with its primitives and inspecting the
 * bytes Build returns. Drawing goes to the page made current by NewPage or SelectPage. This lets a
 * second pass add "Page n / total" footers once PageCount is final. One test parses the file's
 * structure directly, another renders it with Poppler's pdftotext when that tool is on PATH, and a
 * third checks text fitting and character mapping.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using DalvoNo.Core.UI.Grid;

namespace CoreUI.Tests;

/// <summary>
/// The PDF writer runs without WPF. GridPdfReport reads an SpDataGrid (a WPF control), so the
/// report here is drawn with the same primitives it uses: band, header row, rows, footers.
/// </summary>
public class PdfWriterTests
{
    /// <summary>
    /// Latin-1 maps every byte to one char, so string indices in the decoded text equal byte
    /// offsets in the file. The xref checks rely on this.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    private static byte[] SmallGridReport()
    {
        var green = PdfColor.Rgb(0x03, 0x8E, 0x2A);
        var ink = PdfColor.Rgb(0x1F, 0x1F, 0x1F);
        // 595 by 842 points is A4 portrait.
        var pdf = new PdfWriter(595, 842);
        string[][] rows = { new[] { "Paracétamol (500 mg)", "12", "1 234,50" }, new[] { "Amoxicilline", "3", "87,00" } };
        // Both pages get the same band, header row and two rows.
        for (int page = 0; page < 2; page++)
        {
            pdf.NewPage();
            // The band is a rounded rectangle, and the monogram and the title are drawn over it in
            // white.
            pdf.FillRoundRect(34, 34, 527, 58, 8, green);
            pdf.Monogram(49, 53, 21, PdfColor.Rgb(255, 255, 255));
            pdf.Text("Journal des ventes", 110, 300, 60, 15, true, PdfColor.Rgb(255, 255, 255));
            // Rows step down by 21 from the header's top. Row text sits 10.5 below each row top,
            // and the rule under it at 15.5.
            double y = 104;
            pdf.FillRect(34, y, 527, 21, PdfColor.Rgb(0xEA, 0xFB, 0xF0));
            pdf.Text("Produit", 38, 200, y + 14, 8, true, green);
            pdf.Text("Qté", 242, 60, y + 14, 8, true, green, PdfAlign.Right);
            pdf.Text("Montant", 306, 100, y + 14, 8, true, green, PdfAlign.Right);
            foreach (var r in rows)
            {
                y += 21;
                pdf.Text(r[0], 38, 200, y + 10.5, 8, false, ink);
                pdf.Text(r[1], 242, 60, y + 10.5, 8, false, ink, PdfAlign.Right);
                pdf.Text(r[2], 306, 100, y + 10.5, 8, false, ink, PdfAlign.Right);
                pdf.Line(34, y + 15.5, 561, y + 15.5, ink, 0.4);
            }
        }
        // The footers are drawn only after both pages exist, since the total is unknown while
        // pages are still being added.
        for (int p = 0; p < pdf.PageCount; p++)
        {
            pdf.SelectPage(p);
            pdf.Text("Page " + (p + 1) + " / " + pdf.PageCount, 451, 110, 800, 7.5, false, ink, PdfAlign.Right);
        }
        return pdf.Build();
    }

    [Fact]
    public void Build_WritesAWellFormedPdf_WithExactXrefOffsetsAndStreamLengths()
    {
        byte[] bytes = SmallGridReport();
        string s = Latin1.GetString(bytes);

        Assert.StartsWith("%PDF-1.4\n", s);
        Assert.EndsWith("%%EOF", s);
        // Objects 6 and 8 are the two page objects listed by the page tree.
        Assert.Contains("/Type /Pages /Kids [6 0 R 8 0 R] /Count 2", s);

        // startxref holds the byte offset of the xref table.
        int xref = int.Parse(Regex.Match(s, @"startxref\n(\d+)").Groups[1].Value);
        // "0 9" declares nine entries: the free entry 0 and objects 1 to 8.
        Assert.StartsWith("xref\n0 9\n", s.Substring(xref));
        var entries = Regex.Matches(s.Substring(xref), @"(\d{10}) 00000 n ");
        // There are eight in-use entries, one per object.
        Assert.Equal(8, entries.Count);
        // Each in-use offset must point exactly at the header of object i + 1.
        for (int i = 0; i < entries.Count; i++)
            Assert.StartsWith((i + 1) + " 0 obj\n", s.Substring(int.Parse(entries[i].Groups[1].Value)));

        // For every stream, the declared Length must end exactly where "\nendstream" begins.
        foreach (Match m in Regex.Matches(s, @"<< /Length (\d+) >>\nstream\n"))
        {
            int start = m.Index + m.Length;
            Assert.Equal("\nendstream", s.Substring(start + int.Parse(m.Groups[1].Value), 10));
        }

        // WinAnsi text (é is one byte), literal-string brackets escaped, footer painted on both pages.
        Assert.Contains("(Parac\u00E9tamol \\(500 mg\\)) Tj", s);
        // Both footers carry a total of 2, including the one on the first page, drawn before the
        // second page existed.
        Assert.Contains("(Page 1 / 2) Tj", s);
        Assert.Contains("(Page 2 / 2) Tj", s);
    }

    [Fact]
    public void Build_RendersWithPoppler_WhenItIsInstalled()
    {
        // Searches each PATH directory for a file named pdftotext and uses the first one found.
        string? pdftotext = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, "pdftotext")).FirstOrDefault(File.Exists);
        if (pdftotext == null) return; // poppler-utils absent: the structure test above still holds

        // A GUID-named temporary file avoids clashes between runs; the finally block removes it.
        string file = Path.Combine(Path.GetTempPath(), "coreui-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(file, SmallGridReport());
        try
        {
            // -layout keeps column positions, and "-" sends the text to standard output, which is
            // read as UTF-8.
            var run = Process.Start(new ProcessStartInfo(pdftotext, $"-layout \"{file}\" -")
                { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 })!;
            string text = run.StandardOutput.ReadToEnd();
            string errors = run.StandardError.ReadToEnd();
            run.WaitForExit();

            Assert.Equal(0, run.ExitCode);
            // Any output on standard error fails the test, not only a non-zero exit code.
            Assert.Equal(string.Empty, errors);
            Assert.Contains("Paracétamol (500 mg)", text);
            // The amount keeps its space separator, showing the cell text came through whole.
            Assert.Contains("1 234,50", text);
            Assert.Contains("Page 2 / 2", text);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Fit_EllipsisesTextWiderThanItsBox_AndSanitizeMapsWhatWinAnsiLacks()
    {
        // Text narrower than its box is returned unchanged.
        Assert.Equal("Total", PdfWriter.Fit("Total", 100, 8, false));

        string fit = PdfWriter.Fit("Amoxicilline acide clavulanique", 60, 8, false);
        // Text that is too wide is cut and ends with an ellipsis. Measured at the same size and
        // weight, the result still fits in 60.
        Assert.EndsWith("…", fit);
        Assert.True(PdfWriter.Measure(fit, 8, false) <= 60);

        // Characters WinAnsi lacks are replaced: Σ by Total, → by -> and ≤ by <=.
        Assert.Equal("Total -> 5 <= 6", PdfWriter.Fit("Σ → 5 ≤ 6", 500, 8, false));
        // A 2-point box is too narrow even for the ellipsis, so nothing is returned.
        Assert.Equal(string.Empty, PdfWriter.Fit("abc", 2, 8, false));
    }
}
