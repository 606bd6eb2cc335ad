/*
 * Builds a multi-page PDF in memory. A caller starts each page with NewPage, and every drawing
 * method then appends PDF content-stream operators to that page's buffer. Callers give positions
 * measured from the top-left, and each method flips them to PDF's bottom-left origin by
 * subtracting from PageHeight. Text is reduced to WinAnsi, measured with the built-in
 * advance-width tables and truncated with an ellipsis to fit its box. SelectPage can reopen an
 * earlier page for a second drawing pass. Build then numbers and serializes the catalog, page
 * tree, two font objects, each page's stream and page object, the cross-reference table and the
 * trailer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalvoNo.Core.UI.Grid
{
    /// <summary>RGB colour in the 0–1 range PDF expects.</summary>
    public readonly struct PdfColor
    {
        /// <summary>
        /// Stored as given, with no clamping. Rgb maps 0–255 to 0–1, so 128 becomes about 0.50196,
        /// which Num writes as "0.502".
        /// </summary>
        public readonly double R, G, B;

        public PdfColor(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>8-bit RGB → PDF 0–1 RGB.</summary>
        public static PdfColor Rgb(int r, int g, int b)
            => new PdfColor(r / 255d, g / 255d, b / 255d);

        /// <summary>
        /// Lowercase rg sets the fill colour and uppercase RG sets the stroke colour. Drawing
        /// methods put one of these ahead of their path operators.
        /// </summary>
        internal string Fill => Num(R) + " " + Num(G) + " " + Num(B) + " rg";
        internal string Stroke => Num(R) + " " + Num(G) + " " + Num(B) + " RG";

        /// <summary>
        /// Uses the invariant culture so that a comma-decimal locale cannot write "0,5", which
        /// would split into two operands in the content stream.
        /// </summary>
        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Minimal multi-page PDF writer over the standard Helvetica / Helvetica-Bold fonts.
    /// Text is WinAnsi-encoded and fitted with real Helvetica advance widths.
    /// </summary>
    public sealed class PdfWriter
    {
        /// <summary>
        /// Page that receives drawing operators. It is null until the first NewPage, so every
        /// drawing method needs NewPage to have been called before it.
        /// </summary>
        private StringBuilder _current;
        /// <summary>
        /// Content buffers in page order. A page's index decides its object numbers in Build.
        /// </summary>
        private readonly List<StringBuilder> _pages = new List<StringBuilder>();

        /// <summary>Brand monogram glyph path.</summary>
        private const string MonogramPath = "65.625 183 m 51.335 183 39.601 179.602 30.422 172.805 c 21.244 166.009 16.307 156.278 15.609 143.615 c 52.032 143.615 l 52.38 147.914 53.658 151.05 55.866 153.025 c 58.073 155.001 60.92 155.988 64.405 155.988 c 67.542 155.988 70.127 155.204 72.16 153.635 c 74.193 152.067 75.21 149.889 75.21 147.1 c 75.21 143.499 73.525 140.71 70.156 138.735 c 66.787 136.76 61.326 134.553 53.775 132.113 c 45.758 129.441 39.281 126.856 34.343 124.358 c 29.406 121.86 25.107 118.2 21.447 113.379 c 17.788 108.558 15.958 102.255 15.958 94.471 c 15.958 86.57 17.933 79.803 21.883 74.168 c 25.833 68.534 31.294 64.264 38.265 61.359 c 45.235 58.455 53.136 57.003 61.965 57.003 c 76.255 57.003 87.67 60.343 96.209 67.023 c 104.749 73.704 109.309 83.085 109.89 95.168 c 72.77 95.168 l 72.654 91.45 71.521 88.662 69.372 86.803 c 67.222 84.944 64.463 84.015 61.094 84.015 c 58.538 84.015 56.447 84.77 54.82 86.28 c 53.194 87.79 52.38 89.94 52.38 92.728 c 52.38 95.052 53.281 97.056 55.082 98.74 c 56.882 100.425 59.119 101.877 61.791 103.097 c 64.463 104.317 68.413 105.856 73.641 107.715 c 81.425 110.387 87.844 113.03 92.898 115.645 c 97.952 118.259 102.309 121.918 105.968 126.624 c 109.628 131.329 111.458 137.283 111.458 144.486 c 111.458 151.806 109.628 158.37 105.968 164.179 c 102.309 169.988 97.023 174.577 90.11 177.946 c 83.197 181.315 75.036 183 65.625 183 c 224.385 99.873 m 224.385 107.309 222.671 114.076 219.244 120.176 c 215.817 126.275 210.647 131.155 203.734 134.814 c 196.821 138.474 188.369 140.304 178.378 140.304 c 161.473 140.304 l 161.473 181.78 l 127.317 181.78 l 127.317 58.92 l 178.378 58.92 l 188.253 58.92 196.647 60.662 203.56 64.148 c 210.472 67.633 215.671 72.455 219.157 78.612 c 222.642 84.77 224.385 91.857 224.385 99.873 c 175.067 113.118 m 184.709 113.118 189.531 108.703 189.531 99.873 c 189.531 90.927 184.709 86.454 175.067 86.454 c 161.473 86.454 l 161.473 113.118 l";
        /// <summary>
        /// Bounding box of MonogramPath in the path's own units. Monogram uses it to scale the
        /// path, and MonogramWidth uses it to keep the aspect ratio.
        /// </summary>
        private const double MonoX0 = 15.609, MonoY0 = 57.003, MonoX1 = 224.385, MonoY1 = 183d;

        /// <summary>
        /// Page size in PDF user units. Build writes it as the MediaBox, and every top-based
        /// coordinate is flipped against PageHeight.
        /// </summary>
        public double PageWidth { get; }
        public double PageHeight { get; }

        public int PageCount => _pages.Count;

        /// <summary>
        /// Creates no page, so NewPage must come before any drawing.
        /// </summary>
        public PdfWriter(double pageWidth, double pageHeight)
        {
            PageWidth = pageWidth;
            PageHeight = pageHeight;
        }

        /// <summary>
        /// Appends a fresh buffer and makes it current. Later drawing goes to this page until the
        /// next NewPage or SelectPage.
        /// </summary>
        public void NewPage()
        {
            _current = new StringBuilder();
            _pages.Add(_current);
        }

        /// <summary>Re-target an already-built page — lets the footer be painted in a second pass.</summary>
        public void SelectPage(int index)
        {
            // An index out of range is ignored, and drawing keeps going to whichever page was
            // current before.
            if (index >= 0 && index < _pages.Count) _current = _pages[index];
        }

        /// <summary>
        /// Converts the top edge to PDF's bottom-left corner. For example, on an 842-high page, top
        /// 100 and height 20 give y = 722.
        /// </summary>
        public void FillRect(double x, double top, double width, double height, PdfColor color)
        {
            // A zero or negative size draws nothing and emits no operators.
            if (width <= 0 || height <= 0) return;
            _current.Append(color.Fill).Append(' ')
                .Append(N(x)).Append(' ').Append(N(PageHeight - top - height)).Append(' ')
                .Append(N(width)).Append(' ').Append(N(height)).Append(" re f\n");
        }

        /// <summary>Filled rectangle with its top corners rounded (for pill badges).</summary>
        public void FillRoundRect(double x, double top, double width, double height, double radius, PdfColor color)
        {
            if (width <= 0 || height <= 0) return;
            // Limits the radius to half the shorter side so the two corner curves cannot overlap.
            // For example, width 30, height 10 and radius 8 give a radius of 5.
            radius = Math.Min(radius, Math.Min(width, height) / 2d);
            double y0 = PageHeight - top - height, y1 = PageHeight - top;
            double x0 = x, x1 = x + width;
            // 0.5523 is the usual Bézier control-point factor for approximating a quarter circle.
            // A radius of 4 gives k = 2.209.
            double k = radius * 0.5523;
            // The path starts at the bottom-left and runs up the left side, curves over the
            // top-left corner, crosses the top and curves over the top-right corner. It then goes
            // down the right side, and h closes it along the square bottom before f fills it.
            _current.Append(color.Fill).Append(' ')
                .Append(N(x0)).Append(' ').Append(N(y0)).Append(" m\n")
                .Append(N(x0)).Append(' ').Append(N(y1 - radius)).Append(" l\n")
                .Append(N(x0)).Append(' ').Append(N(y1 - radius + k)).Append(' ')
                .Append(N(x0 + radius - k)).Append(' ').Append(N(y1)).Append(' ')
                .Append(N(x0 + radius)).Append(' ').Append(N(y1)).Append(" c\n")
                .Append(N(x1 - radius)).Append(' ').Append(N(y1)).Append(" l\n")
                .Append(N(x1 - radius + k)).Append(' ').Append(N(y1)).Append(' ')
                .Append(N(x1)).Append(' ').Append(N(y1 - radius + k)).Append(' ')
                .Append(N(x1)).Append(' ').Append(N(y1 - radius)).Append(" c\n")
                .Append(N(x1)).Append(' ').Append(N(y0)).Append(" l\n")
                .Append("h f\n");
        }

        /// <summary>Width the Monogram draws at a given glyph height.</summary>
        public static double MonogramWidth(double height)
            => height * (MonoX1 - MonoX0) / (MonoY1 - MonoY0);

        /// <summary>The brand monogram, anchored at its top-left.</summary>
        public void Monogram(double x, double top, double height, PdfColor color)
        {
            // Scale that maps the path's vertical extent onto the requested height.
            double s = height / (MonoY1 - MonoY0);
            // The cm matrix scales by s and flips y with -s, so (MonoX0, MonoY0) lands exactly at
            // (x, PageHeight - top) and MonoY1 lands at PageHeight - top - height. The q and Q
            // pair keeps this matrix from affecting later drawing.
            _current.Append("q ").Append(color.Fill).Append(' ')
                .Append(M(s)).Append(" 0 0 ").Append(M(-s)).Append(' ')
                .Append(M(x - s * MonoX0)).Append(' ').Append(M(PageHeight - top + s * MonoY0))
                .Append(" cm\n").Append(MonogramPath).Append(" f\nQ\n");
        }

        /// <summary>Axis-aligned outline — the table's cell grid.</summary>
        public void StrokeRect(double x, double top, double width, double height, PdfColor color, double lineWidth)
        {
            // Like FillRect, this skips empty or negative sizes.
            if (width <= 0 || height <= 0) return;
            // The line width is set again on every call, so an earlier call's width never carries
            // over.
            _current.Append(color.Stroke).Append(' ').Append(N(lineWidth)).Append(" w ")
                .Append(N(x)).Append(' ').Append(N(PageHeight - top - height)).Append(' ')
                .Append(N(width)).Append(' ').Append(N(height)).Append(" re S\n");
        }

        /// <summary>
        /// Both end points are given as distances from the top edge and flipped separately.
        /// </summary>
        public void Line(double x1, double top1, double x2, double top2, PdfColor color, double width)
            => _current.Append(color.Stroke).Append(' ').Append(N(width)).Append(" w ")
                .Append(N(x1)).Append(' ').Append(N(PageHeight - top1)).Append(" m ")
                .Append(N(x2)).Append(' ').Append(N(PageHeight - top2)).Append(" l S\n");

        /// <summary>
        /// Draw text whose baseline sits at <paramref name="baselineTop"/> (points from the top edge).
        /// Anything wider than the box is truncated with an ellipsis rather than overflowing.
        /// </summary>
        public void Text(string text, double boxX, double boxWidth, double baselineTop,
                         double size, bool bold, PdfColor color, PdfAlign align = PdfAlign.Left)
        {
            // An empty string, or text that Fit shrinks to nothing, emits no BT/ET block at all.
            if (string.IsNullOrEmpty(text)) return;
            string fit = Fit(text, boxWidth, size, bold);
            if (fit.Length == 0) return;

            double x = boxX;
            // Alignment uses the width of the fitted, possibly ellipsised text. For example,
            // boxWidth 100 with w = 40 gives free = 60, so Right moves x by 60 and Center by 30.
            // Text that fills the whole box stays left-aligned.
            if (align != PdfAlign.Left)
            {
                double w = Measure(fit, size, bold);
                double free = boxWidth - w;
                if (free > 0) x += align == PdfAlign.Right ? free : free / 2d;
            }

            // Td inside a fresh BT places the baseline at an absolute position. The /F1 and /F2
            // names must match the font resources Build gives every page: object 3 is regular and
            // object 4 is bold.
            _current.Append("BT ").Append(color.Fill).Append(' ')
                .Append(bold ? "/F2 " : "/F1 ").Append(N(size)).Append(" Tf ")
                .Append(N(x)).Append(' ').Append(N(PageHeight - baselineTop))
                .Append(" Td (").Append(Escape(fit)).Append(") Tj ET\n");
        }

        /// <summary>Advance width of a winAnsi-encodable string at the given size.</summary>
        public static double Measure(string text, double size, bool bold)
        {
            // Widths are in 1000-unit glyph space, so characters totalling 2500 units at size 10
            // measure 25.
            if (string.IsNullOrEmpty(text)) return 0;
            int[] w = bold ? BoldWidths : RegularWidths;
            double sum = 0;
            // Measures the same sanitized form that Fit returns and Text draws, so substitutions
            // such as "->" are counted at their real length.
            string s = Sanitize(text);
            for (int i = 0; i < s.Length; i++)
                if (WinAnsi.TryMap(s[i], out byte b)) sum += w[b];
            return sum * size / 1000d;
        }

        /// <summary>Truncate to fit a box, ellipsising when it does not.</summary>
        public static string Fit(string text, double maxWidth, double size, bool bold)
        {
            // Sanitizing first keeps the result to characters the width tables and the encoder can
            // handle.
            text = Sanitize(text);
            if (text.Length == 0 || maxWidth <= 0) return string.Empty;
            if (Measure(text, size, bold) <= maxWidth) return text;

            // If even the ellipsis alone is wider than the box, nothing is drawn.
            double ellipsis = Measure("…", size, bold);
            if (ellipsis > maxWidth) return string.Empty;

            int[] w = bold ? BoldWidths : RegularWidths;
            // Budget in glyph units for the kept prefix. For example, maxWidth 50 and size 10
            // allow (50 - ellipsis) × 100 units.
            double budget = (maxWidth - ellipsis) * 1000d / size;
            double sum = 0;
            int cut = 0;
            // Keeps characters greedily until the next one would exceed the budget. Sanitized text
            // contains only mappable characters, so the TryMap break ends the loop only in theory.
            for (; cut < text.Length; cut++)
            {
                if (!WinAnsi.TryMap(text[cut], out byte b)) break;
                if (sum + w[b] > budget) break;
                sum += w[b];
            }
            // TrimEnd removes spaces left before the ellipsis. When not even one character fits,
            // only "…" is returned.
            return cut == 0 ? "…" : text.Substring(0, cut).TrimEnd() + "…";
        }

        /// <summary>Reduce a string to the printable characters WinAnsi can carry.</summary>
        internal static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // The builder is created only at the first substitution. A string that needs no change
            // is returned as the same instance, with no copy made.
            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string sub;
                if (c == '\u03A3') sub = "Total";           // Σ
                else if (c == '\u2212') sub = "-";          // true minus sign
                else if (c == '\u2192') sub = "->";
                else if (c == '\u2264') sub = "<=";
                else if (c == '\u2265') sub = ">=";
                else if (c == '\u00A0' || c == '\u202F' || c == '\u2009') sub = " ";
                else if (c == '\t') sub = " ";
                else if (c == '\r' || c == '\n') sub = " ";
                else sub = WinAnsi.TryMap(c, out _) ? null : string.Empty; // unknown → drop
                // A null sub means keep the character as it is. This appends only after copying
                // has started, because before that the prefix is still read from text.
                if (sub == null) { sb?.Append(c); continue; }
                // Copies the unchanged prefix text[0..i) when the first substitution appears. The
                // capacity is set to the input length.
                sb ??= new StringBuilder(text, 0, i, text.Length);
                sb.Append(sub);
            }
            return sb?.ToString() ?? text;
        }

        public byte[] Build()
        {
            using (var ms = new MemoryStream())
            {
                var offsets = new Dictionary<int, long>();
                // Every piece of output goes through WinAnsi.Bytes, so stream positions count
                // encoded bytes.
                Action<string> write = s =>
                {
                    byte[] b = WinAnsi.Bytes(s);
                    ms.Write(b, 0, b.Length);
                };
                Action<int, string> obj = (n, body) =>
                {
                    // Records each object's byte offset before writing it, so the xref entries can
                    // point at it.
                    offsets[n] = ms.Position;
                    write(n + " 0 obj\n" + body + "\nendobj\n");
                };

                write("%PDF-1.4\n");
                // Objects: 1 catalog, 2 pages, 3 Helvetica, 4 Helvetica-Bold,
                // then per page 5+2i = content stream, 6+2i = page.
                obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
                var kids = new StringBuilder();
                for (int i = 0; i < _pages.Count; i++)
                {
                    if (i > 0) kids.Append(' ');
                    kids.Append(6 + i * 2).Append(" 0 R");
                }
                obj(2, "<< /Type /Pages /Kids [" + kids + "] /Count " + _pages.Count + " >>");
                obj(3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
                obj(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

                for (int i = 0; i < _pages.Count; i++)
                {
                    string stream = _pages[i].ToString();
                    int streamNo = 5 + i * 2, pageNo = 6 + i * 2;
                    // Content streams are written by hand instead of through obj, because /Length
                    // must come before the stream data.
                    offsets[streamNo] = ms.Position;
                    // /Length is taken from the same WinAnsi encoding that write uses, so it
                    // matches the bytes actually emitted.
                    write(streamNo + " 0 obj\n<< /Length " + WinAnsi.Bytes(stream).Length + " >>\nstream\n");
                    write(stream);
                    write("\nendstream\nendobj\n");
                    obj(pageNo, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(PageWidth) + " " + N(PageHeight)
                         + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + streamNo + " 0 R >>");
                }

                // Highest object number. The xref also lists object 0, so Size is total + 1.
                int total = 4 + _pages.Count * 2;
                long xref = ms.Position;
                // Each xref entry is exactly 20 bytes, with ten-digit offsets and a space before
                // the newline, as the cross-reference format requires.
                write("xref\n0 " + (total + 1) + "\n0000000000 65535 f \n");
                for (int i = 1; i <= total; i++)
                    write(offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                write("trailer\n<< /Size " + (total + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds the entire document again on each call and overwrites any existing file.
        /// </summary>
        public void Save(string path) => File.WriteAllBytes(path, Build());

        /// <summary>
        /// Coordinates are written with two decimals, in the invariant culture for the same reason
        /// as Num.
        /// </summary>
        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// The monogram matrix uses six decimals because its scale factor is small, and rounding it
        /// to two would distort the glyph.
        /// </summary>
        private static string M(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Backslashes are escaped first so that the backslashes added for parentheses are not
        /// doubled again.
        /// </summary>
        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        // ---- Advance widths per WinAnsi code, in 1000-unit glyph space.
        private static readonly int[] RegularWidths = BuildWidths(false);
        /// <summary>
        /// Both tables have 256 entries indexed by WinAnsi code, and Measure and Fit read them with
        /// the byte that TryMap returns.
        /// </summary>
        private static readonly int[] BoldWidths = BuildWidths(true);

        /// <summary>
        /// Comma-separated widths in code order, starting at code 32 (space).
        /// </summary>
        private const string AsciiRegular =
            "278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,278,278,584,584,584,556,1015,"
          + "667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,"
          + "500,556,556,278,556,556,222,222,500,222,833,556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584";
        private const string AsciiBold =
            "278,333,474,556,556,889,722,238,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,333,333,584,584,584,611,975,"
          + "722,722,722,722,667,611,778,722,278,556,722,611,833,722,778,667,778,722,667,611,722,667,944,667,667,611,333,278,333,584,556,333,556,611,"
          + "556,611,556,333,611,611,278,278,556,278,889,611,611,611,611,389,556,333,611,556,778,556,556,500,389,280,389,584";

        // Codes 128–159: €(‚ƒ„…†‡ˆ‰Š‹ŒŽ ) then (‘’“”•–—˜™š›œ žŸ).
        private const string HighRegular =
            "556,0,278,556,500,1000,556,556,333,1000,667,333,1000,0,667,0,0,222,222,333,333,350,556,1000,333,1000,500,333,944,0,500,667";
        /// <summary>
        /// Widths for codes 128–159, in the same order as WinAnsi.HighBlock. Zero entries are the
        /// codes HighBlock leaves empty.
        /// </summary>
        private const string HighBold =
            "556,0,278,556,500,1000,556,556,333,1000,667,333,1000,0,667,0,0,278,278,500,500,350,556,1000,333,1000,556,333,944,0,500,667";

        // Codes 160–191.
        private const string SymbolRegular = "278,333,556,556,556,556,260,556,333,737,370,556,584,333,737,333,400,584,333,333,333,556,537,278,333,333,365,556,834,834,834,611";
        /// <summary>
        /// Widths for codes 160–191, which TryMap passes through unchanged.
        /// </summary>
        private const string SymbolBold    = "278,333,556,556,556,556,280,556,333,737,370,556,584,333,737,333,400,584,333,333,333,611,556,278,333,333,365,556,834,834,834,611";

        // 192–255: the base letter of each accented glyph, whose width it takes.
        private const string AccentBase =
            "AAAAAAÆCEEEEIIIIDNOOOOO×OUUUUYPßaaaaaaæceeeeiiiidnooooo÷ouuuuypy";

        /// <summary>
        /// Fills the table in layers: ASCII from 32, codes 128–159, codes 160–191, then 192–255
        /// derived from AccentBase. Code-point gaps are filled last.
        /// </summary>
        private static int[] BuildWidths(bool bold)
        {
            var w = new int[256];
            string[] ascii = (bold ? AsciiBold : AsciiRegular).Split(',');
            for (int i = 0; i < ascii.Length; i++)
                w[32 + i] = int.Parse(ascii[i], CultureInfo.InvariantCulture);

            string[] high = (bold ? HighBold : HighRegular).Split(',');
            for (int i = 0; i < high.Length; i++)
                w[128 + i] = int.Parse(high[i], CultureInfo.InvariantCulture);

            string[] sym = (bold ? SymbolBold : SymbolRegular).Split(',');
            for (int i = 0; i < sym.Length; i++)
                w[160 + i] = int.Parse(sym[i], CultureInfo.InvariantCulture);

            // Runs after the ASCII layer so that accented letters can copy from it.
            for (int i = 0; i < AccentBase.Length; i++)
            {
                char b = AccentBase[i];
                int code = 192 + i;
                // These entries have no plain ASCII base letter, so they get fixed widths instead
                // of copied ones.
                if (b == '×') { w[code] = 584; continue; }       // multiply
                if (b == '÷') { w[code] = 584; continue; }       // divide
                if (b == 'ß') { w[code] = bold ? 611 : 556; continue; }
                if (b == 'Æ') { w[code] = bold ? 1000 : 1000; continue; }
                if (b == 'æ') { w[code] = bold ? 889 : 889; continue; }
                // An accented letter copies its base letter's ASCII width. For example, code 192
                // takes w['A'].
                w[code] = b < 128 ? w[b] : (bold ? 556 : 556);   // accents share the base width
            }

            // Codes left unassigned from space upwards fall back to a 556 width.
            for (int i = 0; i < w.Length; i++)
                if (w[i] == 0 && i >= 32) w[i] = bold ? 556 : 556;
            // By this point the fallback loop has also replaced the zero widths for codes 128–159
            // that have no glyph.
            return w;
        }
    }
}
