/*
 * Writes rows to a semicolon-separated CSV file and asks the user where to save it. ChoisirFichier
 * first checks the export permission, then shows a save dialog and returns the chosen path, or
 * null on refusal or cancel. ExportCsv builds the whole text in memory: an optional title line,
 * then headers, then one line per row, each cell passed through Field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using DalvoNo.Modules.Core.Services;

namespace DalvoNo.Modules.Statistiques.Export;

public static class ReportExporter
{
    public static void ExportCsv<T>(string path, IReadOnlyList<string> headers,
        IEnumerable<T> rows, Func<T, IReadOnlyList<string>> cells, string? titre = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(titre)) { sb.Append(Field(titre)); sb.Append('\n'); }
        sb.Append(string.Join(";", headers.Select(Field))); sb.Append('\n');
        foreach (var row in rows)
        {
            var c = cells(row);
            sb.Append(string.Join(";", c.Select(Field))); sb.Append('\n');
        }
        // Written once as UTF-8 with a byte order mark, replacing any existing file at path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    public static string? ChoisirFichier(string nomDefaut)
    {
        if (!FormuleOfficine.ExportAutoriseAvecMessage("csv"))
            return null;
        var dlg = new SaveFileDialog
        {
            FileName = nomDefaut,
            Filter = "Fichier CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    private static string Field(string? value)
    {
        if (value is null) value = string.Empty;
        // A cell holding a semicolon, quote or line break is quoted with inner quotes doubled: a"b
        // becomes "a""b".
        if (value.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0)
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
