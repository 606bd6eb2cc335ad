using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalvoNo.Modules.Clients.CniScan;

/// <summary>
/// Parser for the OCR text of national identity cards (CNI) and driving licenses.
/// </summary>
public static class CniOcrParser
{
    /// <summary>
    /// IgnoreCase is for word labels only; patterns on MRZ lines and uppercase name lines use the
    /// case-sensitive options so lowercase OCR noise does not match them.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Multiline;
    private const RegexOptions Opts_ML = RegexOptions.Multiline;

    /// <summary>Detects document type from raw OCR text.</summary>
    public static CniDocumentType DetectDocumentType(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return CniDocumentType.Unknown;

        // Driving license markers
        if (RxDlMarker.IsMatch(rawText) ||
            Regex.IsMatch(rawText, @"^(?:DL|OL|DI|D1|0L)[A-Z]{2,3}", Opts_ML) ||
            Regex.IsMatch(rawText, @"^[A-Z]\d{7,10}$", Opts_ML))
        {
            return CniDocumentType.DriverLicense;
        }

        // CNI markers
        if (Regex.IsMatch(rawText, @"^ID[A-Z]{3}", Opts_ML) ||   // MRZ starts with IDDZA...
            Regex.IsMatch(rawText, @"\bRh[A-Z][+\-]", Opts) ||  // RH blood group
            Regex.IsMatch(rawText, @"\bNOM\s*[:\-]", Opts) ||   // explicit NOM: label
            Regex.IsMatch(rawText, @"\bCARTE\s+NATIONALE", Opts))
        {
            return CniDocumentType.Cni;
        }

        return CniDocumentType.Unknown;
    }

    /// <summary>
    /// Detects which side of the document this OCR text came from.
    /// </summary>
    public static CniSide DetectSide(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return CniSide.Unknown;

        // Back side signals
        if (Regex.IsMatch(rawText, @"^(?:ID|DL|OL|DI|D1|0L)[A-Z]{2,3}", Opts_ML) ||   // MRZ doc-type code
            Regex.IsMatch(rawText, @"[A-Z]{2,}<<[A-Z]", Opts_ML) ||                     // MRZ filler sequence
            Regex.IsMatch(rawText, @"\bNOM\s*[:\-]", Opts) ||                          // explicit NOM: label
            Regex.IsMatch(rawText, @"\bPR[EÉ]NOM", Opts))
        {
            return CniSide.Back;
        }

        // Front signals
        if (RxDlMarker.IsMatch(rawText) ||                              // "DRIVING LICENSE" header
            Regex.IsMatch(rawText, @"\b\d{18}\b") ||                   // 18-digit NIN
            Regex.IsMatch(rawText, @"\bRh[A-Z][+\-]", Opts))           // Blood group
        {
            return CniSide.Front;
        }

        return CniSide.Unknown;
    }

    /// <summary>
    /// Parses the OCR text of a CNI (either side) or a driving license.
    /// </summary>
    public static CniData Parse(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return new CniData();

        var result = new CniData { DocumentType = DetectDocumentType(rawText) };

        // ── Driving license has completely different layout ────────────────────
        if (result.DocumentType == CniDocumentType.DriverLicense && RxDlMarker.IsMatch(rawText))
        {
            ParseDriverLicenseFront(rawText, result);
            ApplyMrzNameFallback(rawText, result);
            ApplyNinFallback(rawText, result);
            return result;
        }

        // ── Explicit labels: preferred (most reliable when present) ─────────────
        result.Nom = TitleCase(AfterLabel(rawText, @"\bNOM\b"));
        result.Prenom = TitleCase(AfterLabel(rawText, @"\bPR[EÉ]NOM(?:\([Ss]\))?"));
        result.Adresse = AfterLabel(rawText, @"\bADRESSE\b");

        // ── Birth date ──────────────────────────────────────────────────────────
        var m = Regex.Match(rawText,
            @"\b(?:N[EÉ]E?\s*(?:LE)?|DATE\s*(?:DE\s*)?NAISS(?:ANCE)?|NAISSANCE)\s*[:\-]?\s*(\d{1,2}[\/\-\.]\d{1,2}[\/\-\.]\d{4})\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (m.Success)
        {
            result.DateNaissance = NormalizeDate(m.Groups[1].Value);
        }
        else
        {
            // Electronic CNI: YYYY.MM.DD@m/f (male/female)
            var mIso = Regex.Match(rawText, @"\b(\d{4}[.\/\-]\d{2}[.\/\-]\d{2})[@♂♀][mfMF]?");
            if (mIso.Success)
            {
                result.DateNaissance = IsoToDate(mIso.Groups[1].Value);
            }
            else
            {
                // MRZ: YYMMDD of birth + check digit + M/F + optional YYMMDD of expiry
                var mrzBirth = Regex.Match(rawText, @"^(\d{6})\d[MFmf<](\d{6})?", RegexOptions.Multiline);
                if (mrzBirth.Success)
                {
                    result.DateNaissance = ParseMrzDate(mrzBirth.Groups[1].Value, false);
                    if (mrzBirth.Groups[2].Success)
                        result.DateExpiration = ParseMrzDate(mrzBirth.Groups[2].Value, true);
                }
                else
                {
                    // Line after the explicit label line
                    var lines = SplitLines(rawText);
                    bool found = false;
                    // Stops one line before the end because the value is read from the following
                    // line.
                    for (int i = 0; i < lines.Length - 1 && !found; i++)
                    {
                        if (Regex.IsMatch(lines[i], @"\bN[EÉ]E?\b|\bNAISS|\bNAISSANCE", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        {
                            var dm = RxDateDMY.Match(lines[i + 1]);
                            if (dm.Success) { result.DateNaissance = NormalizeDate(dm.Value); found = true; }
                        }
                    }

                    // First y-m-d date with year < 2000 = birth
                    if (!found)
                    {
                        foreach (Match dm in RxDateISO.Matches(rawText))
                        {
                            if (int.TryParse(dm.Groups[1].Value, out int yr) && yr < 2000)
                            {
                                result.DateNaissance = IsoToDate(dm.Value); found = true; break;
                            }
                        }
                    }

                    // Fallback DMY with year < 2000
                    if (!found)
                    {
                        foreach (Match dm in RxDateDMY.Matches(rawText))
                        {
                            if (TryGetYearFromDmy(dm.Value, out int yr) && yr < 2000)
                            {
                                result.DateNaissance = NormalizeDate(dm.Value); break;
                            }
                        }
                    }
                }
            }
        }

        // ── Document number ──────────────────────────────────────
        // 1) Explicit "Nº DE CARTE:" label
        var mNpi = Regex.Match(rawText, @"\bN[°oO°]\s*(?:DE\s*LA\s*CARTE|DE\s*CARTE|CARTE)?\s*[:\-]?\s*([A-Z0-9]{5,20})\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (mNpi.Success)
        {
            result.NPI = mNpi.Groups[1].Value.Trim();
        }
        else
        {
            // 2) MRZ with document-type prefix
            var mIdNpi = Regex.Match(rawText, @"^(?:ID|DL|OL|DI|D1|0L)[A-Z]{2,3}([A-Z0-9<]{9})", RegexOptions.Multiline);
            if (mIdNpi.Success)
            {
                // The group takes the nine-character number field, so TrimEnd removes the '<'
                // filler of a shorter number.
                result.NPI = mIdNpi.Groups[1].Value.TrimEnd('<');
            }
            else
            {
                // 3) bare token on its own line
                foreach (Match mBare in RxBareNpi.Matches(rawText))
                {
                    string candidate = mBare.Groups[1].Value;
                    // Rejects 18-digit NINs, 4-digit years and date-shaped tokens so they are not
                    // taken as the card number.
                    if (!RxNin.IsMatch(candidate) && !Regex.IsMatch(candidate, @"^\d{4}$") && !IsDateLike(candidate) && candidate.Any(char.IsDigit))
                    {
                        result.NPI = candidate;
                        break;
                    }
                }
            }
        }

        // ── Emission & expiry (explicit ISO dates) ──────────────────────────────
        int year = DateTime.Today.Year;
        foreach (Match dIso in RxDateISO.Matches(rawText))
        {
            if (int.TryParse(dIso.Groups[1].Value, out int yr) && yr >= 2000)
            {
                string d = IsoToDate(dIso.Value);
                if (!string.IsNullOrEmpty(d) && d != result.DateNaissance)
                {
                    // The first ISO date up to this year is kept as emission; any later future
                    // date overwrites expiry, so the last one wins.
                    if (yr <= year && string.IsNullOrEmpty(result.DateEmission)) result.DateEmission = d;
                    else if (yr > year) result.DateExpiration = d;
                }
            }
        }

        // Fallback DMY dates for emission / expiry — only if not already found from ISO pass above
        if (string.IsNullOrEmpty(result.DateEmission) || string.IsNullOrEmpty(result.DateExpiration))
        {
            foreach (Match dmy in RxDateDMY.Matches(rawText))
            {
                if (TryGetYearFromDmy(dmy.Value, out int yr) && yr >= 2000)
                {
                    string d = NormalizeDate(dmy.Value);
                    // Skips the birth date so a DMY birth date from 2000 or later is not taken as
                    // emission.
                    if (d == result.DateNaissance) continue;
                    if (yr <= year && string.IsNullOrEmpty(result.DateEmission)) result.DateEmission = d;
                    else if (yr > year && string.IsNullOrEmpty(result.DateExpiration)) result.DateExpiration = d;
                }
            }
        }

        // MRZ names and the NIN fill only fields still empty, so labelled values always take
        // priority.
        ApplyMrzNameFallback(rawText, result);
        ApplyNinFallback(rawText, result);
        return result;
    }

    /// <summary>
    /// Driving license parser: license number, DMY dates (birth, emission, expiry)
    /// and the first two uppercase name lines.
    /// </summary>
    private static void ParseDriverLicenseFront(string rawText, CniData result)
    {
        var lines = SplitLines(rawText);

        // DL number: a letter followed by 7-10 digits, alone on its line
        foreach (var line in lines)
        {
            // The whole trimmed line must match, so a number sharing a line with other text is not
            // picked up.
            if (RxDlNumber.IsMatch(line)) { result.NPI = line; break; }
        }

        // DMY date lines: year < 2000 = birth, up to this year = emission, later = expiry
        foreach (string line in lines)
        {
            var dm = RxDateDMY.Match(line);
            if (dm.Success && TryGetYearFromDmy(dm.Value, out int yr))
            {
                string d = NormalizeDate(dm.Value);
                // Each field keeps its first value; for example 12.05.1990, 03.01.2020 and
                // 03.01.2030 map to birth, emission and expiry when this year is between 2020 and
                // 2029.
                if (yr < 2000) { if (string.IsNullOrEmpty(result.DateNaissance)) result.DateNaissance = d; }
                else if (yr <= DateTime.Today.Year) { if (string.IsNullOrEmpty(result.DateEmission)) result.DateEmission = d; }
                else { if (string.IsNullOrEmpty(result.DateExpiration)) result.DateExpiration = d; }
            }
        }

        // Driver names: first two lines made of uppercase words without digits
        int nameParts = 0;
        foreach (string line in lines)
        {
            if (nameParts >= 2) break;
            // The pattern needs an uppercase letter at both ends, so one-letter and mixed-case
            // lines are skipped even though the length floor is 2.
            if (line.Length >= 2 && line.Length <= 30 &&
                Regex.IsMatch(line, @"^[A-Z][A-Z\s'\-]*[A-Z]$") &&
                !RxDlMarker.IsMatch(line) && !line.Equals("DLDZA", StringComparison.Ordinal))
            {
                if (nameParts == 0) result.Nom = TitleCase(line); else result.Prenom = TitleCase(line);
                nameParts++;
            }
        }
    }

    /// <summary>Pulls an 18-digit biometric NIN out of OCR text (space/dot/dash tolerant).</summary>
    private static void ApplyNinFallback(string rawText, CniData result)
    {
        if (!string.IsNullOrEmpty(result.Nin)) return;

        var m = RxNin.Match(rawText);
        if (m.Success)
        {
            result.Nin = m.Groups[1].Value;
        }
    }

    /// <summary>
    /// Reads surname and first names from an MRZ name line (SURNAME&lt;&lt;FIRST&lt;NAMES)
    /// when they were not found otherwise.
    /// </summary>
    private static void ApplyMrzNameFallback(string rawText, CniData result)
    {
        // Anchored at line start with at least two letters before "<<", which separates the
        // surname from the '<'-joined first names.
        var mrz = Regex.Match(rawText, @"^([A-Z]{2,})<<([A-Z]+(?:<[A-Z]+)*)",
            RegexOptions.Multiline);
        if (!mrz.Success) return;

        if (string.IsNullOrEmpty(result.Nom))
            result.Nom = TitleCase(mrz.Groups[1].Value);

        if (string.IsNullOrEmpty(result.Prenom))
        {
            string first = mrz.Groups[2].Value.Replace('<', ' ').Trim();
            result.Prenom = TitleCase(first);
        }
    }

    /// <summary>Reads the value after a label, on the same line or on the next line.</summary>
    private static string AfterLabel(string text, string labelPattern)
    {
        // Label followed by value (possibly OCR'd as - instead of :), same line fallback
        var m = Regex.Match(text,
            labelPattern + @"\s*[:\-]?\s*(.+?)(?:\r?\n|$)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (m.Success)
        {
            string val = m.Groups[1].Value.Trim();
            // Rejects a captured value that is just another label, which happens when the real
            // value sits on the next line.
            if (val.Length >= 2 && !Regex.IsMatch(val, @"^(?:NOM|PRENOM|PR[EÉ]NOM|DATE|NAISS|ADRESSE)$", RegexOptions.IgnoreCase))
                return val;
        }

        // Label alone on a line → take next non-empty line (old CNI format)
        var lines = SplitLines(text);
        for (int i = 0; i < lines.Length - 1; i++)
        {
            string line = lines[i];
            // Matches a label alone on a line, or followed only by ':' or '-', then takes the next
            // line.
            if (Regex.IsMatch(line, @"^" + labelPattern + @"\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                || Regex.IsMatch(line, labelPattern + @"\s*[:\-]\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                string next = lines[i + 1].Trim();
                if (next.Length >= 2) return next;
            }
        }

        return string.Empty;
    }

    private static string IsoToDate(string s)
    {
        // 1986.02.01 or 1986-02-01
        if (s.Length < 10) { return string.Empty; }
        char sep = s[4];
        var p = s.Split(sep);
        if (p.Length < 3) { return string.Empty; }
        // Substring keeps two characters of the day, dropping a trailing "@m" or similar; for
        // example "1986.02.01" gives "01/02/1986".
        return $"{p[2].Substring(0, 2)}/{p[1]}/{p[0]}";
    }

    private static string ParseMrzDate(string yymmdd, bool isFuture)
    {
        // YYMMDD
        if (yymmdd.Length != 6) { return string.Empty; }
        if (!int.TryParse(yymmdd.Substring(0, 2), out int yy)) { return string.Empty; }
        string mm = yymmdd.Substring(2, 2);
        string dd = yymmdd.Substring(4, 2);

        int fullYear;
        if (isFuture)
        {
            // Expiry years are always placed in 2000-2099.
            fullYear = yy + 2000;
        }
        else
        {
            int cur = DateTime.Today.Year % 100;   // e.g. 26
            // For example, with this year's YY at 26, "250101" gives 2025 and "270101" gives 1927.
            fullYear = yy > cur ? 1900 + yy : 2000 + yy; // birth years can't be > today's YY
        }
        return $"{dd}/{mm}/{fullYear}";
    }

    /// <summary>
    /// Only the separators are replaced; single-digit days and months stay unpadded, so "1.2.1990"
    /// becomes "1/2/1990".
    /// </summary>
    private static string NormalizeDate(string s) => s.Replace('-', '/').Replace('.', '/');

    private static bool TryGetYearFromDmy(string s, out int year)
    {
        year = 0;
        string[] p = s.Replace('-', '/').Replace('.', '/').Split('/');
        if (p.Length < 3) { return false; }
        return int.TryParse(p[2], out year);
    }

    private static bool IsDateLike(string s)
    {
        // Contains at least one date-like group: 1995.03.03 or 03.03.1995
        return Regex.IsMatch(s, @"\d{4}[.\-\/]\d{2}[.\-\/]\d{2}") || Regex.IsMatch(s, @"\d{1,2}[.\-\/]\d{1,2}[.\-\/]\d{4}");
    }

    /// <summary>
    /// Lines are split on '\n' and trimmed, which also removes a trailing '\r'; blank lines are
    /// dropped so "next line" means the next line with text.
    /// </summary>
    private static string[] SplitLines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

    private static string TitleCase(string s)
    {
        if (string.IsNullOrEmpty(s)) { return s; }
        // Words are split on single spaces only; hyphenated parts after the first letter are
        // lowercased, so "JEAN-PIERRE" becomes "Jean-pierre".
        return string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0]) + w.Substring(1).ToLower()));
    }

    // DMY dates (CNI fronts use these: 14.02.2025, 14/02/2025, 14-02-2025)
    private static readonly Regex RxDateDMY = new(@"\b(\d{1,2}[\/\-\.]\d{1,2}[\/\-\.]\d{4})\b");
    // ISO dates: 1986.02.01, 2025-02-01
    private static readonly Regex RxDateISO = new(@"\b(\d{4})[.\/\-](\d{2})[.\-\/](\d{2})");

    // 18 digits with optional spaces/dots/dashes between them
    private static readonly Regex RxNin = new(@"\b(\d(?:[\s.\-]?\d){17})\b");

    // Driving license number: a letter followed by 7-10 digits alone on a line
    private static readonly Regex RxDlNumber = new(@"^[A-Z]\d{7,10}$", RegexOptions.Multiline);
    private static readonly Regex RxDlMarker = new(@"DRIVING\s*LIC[EÉ]NSE|PERMIS\s*DE\s*CONDUIRE", RegexOptions.IgnoreCase);
    // Lines that contain only a document number (7-12 alphanumeric chars)
    private static readonly Regex RxBareNpi = new(@"^([A-Z0-9]{7,12})$", RegexOptions.Multiline);
}
