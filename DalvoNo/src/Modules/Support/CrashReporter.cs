/*
 * Turns an exception into an automatic support report written to the issue spool. Report skips
 * exceptions classed as uninteresting, ignores calls made on a thread that is already reporting,
 * and drops repeats whose signature (type plus first stack line) was recorded within the last two
 * minutes. It then builds a manifest from the diagnostic snapshot plus the exception type, source
 * and details. It attaches the tails of sync.log and startup.log, the exception text and the
 * runtime state. Each step is wrapped so that a failure while reporting ends silently instead of
 * raising a new error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using DalvoNo.Modules.Core.Exceptions;

namespace DalvoNo.Modules.Support
{
    /// <summary>
    /// Enregistre une exception non gérée dans le spool d'« Une difficulté » pour envoi au support.
    /// </summary>
    public static class CrashReporter
    {
        /// <summary>
        /// ThreadStatic makes the flag per thread: a second exception raised while this thread is
        /// reporting is dropped, while other threads can still report at the same time.
        /// </summary>
        [ThreadStatic]
        private static bool _reentrant;

        /// <summary>
        /// Used as a byte limit for log tails and as a character limit for text attachments.
        /// </summary>
        private const int MaxLogBytes = 128 * 1024;

        private static readonly object _gate = new();
        /// <summary>
        /// Maps each signature to the time it was last recorded; every access goes through _gate
        /// because Report can run on several threads.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _recent = new();
        private static readonly TimeSpan DedupWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Exception sans intérêt pour le support, donc à ne pas enregistrer :
        /// règle métier montrée à l'utilisatrice, panne transitoire de la base,
        /// ou bruit de plateforme connu.
        /// </summary>
        internal static bool SansInteret(Exception ex)
        {
            return DbExceptionTranslator.IsBusinessRule(ex)
                || DbExceptionTranslator.EstPanneTransitoire(ex)
                || BruitPlateforme.EstIgnorable(ex);
        }

        public static void Report(Exception ex, string source)
        {
            if (ex == null)
            {
                return;
            }

            if (_reentrant)
            {
                return;
            }

            // Une règle métier, une panne transitoire ou du bruit de plateforme
            // n'ont rien à faire dans le dossier du support.
            try
            {
                // The classification can throw; if it does, the exception is treated as worth
                // reporting.
                if (SansInteret(ex))
                {
                    return;
                }
            }
            catch
            {
            }

            // The flag is set only after the early returns and is always cleared in finally, so
            // this thread can report again later.
            _reentrant = true;

            try
            {
                if (IsDuplicate(ex))
                {
                    return;
                }

                var manifest = new IssueReportManifest
                {
                    Kind = IssueReportKind.Automatic,
                    CreatedAt = DateTime.Now,
                    Title = BuildTitle(ex),
                    Description = string.IsNullOrWhiteSpace(source) ? null : "Source : " + source,
                    Diagnostics = DiagnosticContext.Snapshot()
                };

                try
                {
                    // AppVersion is copied from the snapshot's app_version key, or left null if
                    // the key is absent.
                    manifest.AppVersion = manifest.Diagnostics.TryGetValue("app_version", out var v) ? v : null;
                }
                catch
                {
                }

                manifest.Diagnostics["exception_type"] = SafeType(ex);
                manifest.Diagnostics["exception_source"] = source ?? "";

                string? details = null;
                try
                {
                    details = DiagnosticDump.ExceptionDetails(ex);
                }
                catch
                {
                }

                // When the dump fails or returns nothing, ToString is used instead, and Message if
                // ToString itself throws.
                if (string.IsNullOrEmpty(details))
                {
                    details = SafeToString(ex);
                }

                // The manifest copy is cut at 8192 characters, while exception.txt keeps up to
                // MaxLogBytes characters.
                manifest.Diagnostics["exception_details"] = Borner(details, 8192);

                var blobs = CollectLogs();

                AjouterTexte(blobs, "exception.txt", details);

                try
                {
                    AjouterTexte(blobs, "runtime-state.txt", DiagnosticDump.RuntimeState());
                }
                catch
                {
                }

                // The signature was already recorded by IsDuplicate, so if writing the bundle
                // throws, the same exception within two minutes is still treated as a duplicate.
                IssueReportSpool.WriteBundle(manifest, blobs);
            }
            catch
            {
                // Le rapporteur d'erreurs ne doit jamais provoquer une seconde erreur.
            }
            finally
            {
                _reentrant = false;
            }
        }

        /// <summary>
        /// Empreinte de l'exception pour dédupliquer dans une fenêtre courte.
        /// </summary>
        private static bool IsDuplicate(Exception ex)
        {
            try
            {
                var signature = Signature(ex);
                var now = DateTime.Now;

                lock (_gate)
                {
                    // Pruning runs only once the map holds more than 64 entries, and only entries
                    // older than the window are removed. For example, 65 entries with 10 stale
                    // leave 55.
                    if (_recent.Count > 64)
                    {
                        var stale = new List<string>();
                        foreach (var kv in _recent)
                        {
                            if (now - kv.Value > DedupWindow)
                            {
                                stale.Add(kv.Key);
                            }
                        }

                        foreach (var key in stale)
                        {
                            _recent.Remove(key);
                        }
                    }

                    // A duplicate does not refresh its timestamp, so an exception that keeps
                    // recurring is reported at most once every two minutes. An entry exactly two
                    // minutes old counts as new and is overwritten.
                    if (_recent.TryGetValue(signature, out var seenAt)
                        && now - seenAt < DedupWindow)
                    {
                        return true;
                    }

                    _recent[signature] = now;
                    return false;
                }
            }
            catch
            {
                // En cas de doute, on envoie plutôt que de se taire : perdre un « Une difficulté » est pire que d'avoir un doublon dans le dossier du support.
                return false;
            }
        }

        /// <summary>
        /// Type + première ligne de pile : assez d'informations pour reconnaître le
        /// même problème qui revient, sans être aussi mince qu'un
        /// message unique qui change à chaque exécution.
        /// </summary>
        private static string Signature(Exception ex)
        {
            var type = SafeType(ex);
            var firstFrame = "";

            try
            {
                var stack = ex.StackTrace;
                if (!string.IsNullOrEmpty(stack))
                {
                    var newline = stack.IndexOf('\n');
                    // Trim removes the trailing '\r' of a CRLF line, so "   at A.B()\r\n   at
                    // C.D()" gives "at A.B()". A stack that starts with '\n' is used whole.
                    firstFrame = (newline > 0 ? stack.Substring(0, newline) : stack).Trim();
                }
            }
            catch
            {
                // Pile illisible : le type seul suffit à distinguer une exception d'une autre.
            }

            return type + "|" + firstFrame;
        }

        private static string BuildTitle(Exception ex)
        {
            var type = SafeType(ex);

            string message;
            try
            {
                message = ex.Message ?? "";
            }
            catch
            {
                message = "";
            }

            var compact = message;
            // The title keeps only the first line of the message. A 200-character line becomes 140
            // characters plus "…".
            var newline = compact.IndexOfAny(new[] { '\r', '\n' });
            if (newline >= 0)
            {
                compact = compact.Substring(0, newline);
            }

            if (compact.Length > 140)
            {
                compact = compact.Substring(0, 140) + "…";
            }

            // An empty or whitespace message leaves just the type name as the title.
            return string.IsNullOrWhiteSpace(compact) ? type : type + " : " + compact;
        }

        private static string SafeType(Exception ex)
        {
            try
            {
                return ex.GetType().FullName!;
            }
            catch
            {
                return "Exception";
            }
        }

        private static string SafeToString(Exception ex)
        {
            try
            {
                return ex.ToString();
            }
            catch
            {
                try
                {
                    return ex.Message;
                }
                catch
                {
                    return "(exception illisible)";
                }
            }
        }

        private static void AjouterTexte(List<IssueAttachmentBlob> blobs, string fileName, string? texte)
        {
            try
            {
                // Empty text adds no attachment rather than an empty file.
                if (string.IsNullOrEmpty(texte))
                {
                    return;
                }

                // The truncation counts characters, so the UTF-8 byte array can exceed MaxLogBytes
                // when the text holds non-ASCII characters.
                var data = System.Text.Encoding.UTF8.GetBytes(Borner(texte, MaxLogBytes));
                blobs.Add(new IssueAttachmentBlob
                {
                    FileName = fileName,
                    ContentType = "text/plain",
                    Kind = IssueAttachmentKind.Log,
                    Data = data
                });
            }
            catch
            {
            }
        }

        private static string Borner(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max)
            {
                return s;
            }

            // The truncation marker is appended after the cut, so the result is longer than max by
            // the marker's length.
            return s.Substring(0, max) + "\n… (tronqué)";
        }

        private static List<IssueAttachmentBlob> CollectLogs()
        {
            var list = new List<IssueAttachmentBlob>();

            try
            {
                // Each candidate file has its own try, so a missing or unreadable sync.log does
                // not stop startup.log from being attached.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo");
                var candidates = new[] { "sync.log", "startup.log" };

                foreach (var name in candidates)
                {
                    try
                    {
                        var path = Path.Combine(dir, name);
                        if (!File.Exists(path))
                        {
                            continue;
                        }

                        var data = TailBytes(path, MaxLogBytes);
                        if (data != null && data.Length > 0)
                        {
                            list.Add(new IssueAttachmentBlob
                            {
                                FileName = name,
                                ContentType = "text/plain",
                                Kind = IssueAttachmentKind.Log,
                                Data = data
                            });
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        private static byte[]? TailBytes(string path, int maxBytes)
        {
            try
            {
                // FileShare.ReadWrite allows the read even while another writer still has the log
                // open.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var length = fs.Length;
                // For a 300 KB file, start is length − 131072, so only the last 131072 bytes are
                // read; a 50 KB file is read whole. The tail may begin in the middle of a line.
                var start = Math.Max(0L, length - maxBytes);
                fs.Seek(start, SeekOrigin.Begin);
                var buf = new byte[(int)(length - start)];
                // A single Read may return fewer bytes than requested; the buffer is then shrunk
                // to the count actually read.
                var read = fs.Read(buf, 0, buf.Length);
                if (read == buf.Length)
                {
                    return buf;
                }

                var trimmed = new byte[read];
                Array.Copy(buf, trimmed, read);
                return trimmed;
            }
            catch
            {
                return null;
            }
        }
    }
}
