using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Rapport d'incident : capturer tout le contexte au moment de l'erreur, pas seulement le message.
/// Le rapport contient la chaîne de causes intérieures (<c>InnerException</c>, souvent l'endroit où
/// se trouve la cause réelle, par exemple un DbUpdateException sous un message générique), le type
/// exact, les entrées EF impliquées et l'état mémoire/runtime du processus.
/// Ce module produit un texte lisible, prêt à coller dans une note d'incident.
/// </summary>
public static class DiagnosticDump
{
    /// <summary>Protection contre un <c>InnerException</c> circulaire ou anormalement long.</summary>
    private const int MaxProfondeurChaine = 25;

    /// <summary>Protection contre un <c>Exception.Data</c> à rallonge.</summary>
    private const int MaxDataEntries = 50;

    /// <summary>Protection contre un <c>DbUpdateException</c> sur une transaction massive.</summary>
    private const int MaxEntreesEf = 20;

    /// <summary>Protection contre un rapport démesuré.</summary>
    private const int MaxLongueur = 96 * 1024;

    /// <summary>
    /// Construit le détail technique : chaîne d'exceptions (remontée via
    /// <c>InnerException</c>/<c>AggregateException</c>/<c>ReflectionTypeLoadException</c>),
    /// data custom et entrées EF, puis la pile au moment de la capture.
    /// </summary>
    public static string ExceptionDetails(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // The set compares by reference, so an exception that points back into its own chain
            // is written once and the recursion stops instead of looping until the depth limit.
            AppendException(sb, ex, 0, "Exception", new HashSet<Exception>(ReferenceEqualityComparer.Instance));
        }
        catch
        {
            // Repli sur le texte brut de l'exception si le rapport détaillé échoue.
            Try(() => sb.AppendLine(ex?.ToString()));
        }

        // The capture-time stack is appended even when the detailed chain failed, because it shows
        // where the report was taken rather than where the exception was thrown.
        Try(() =>
        {
            sb.AppendLine();
            sb.AppendLine("=== Pile au moment de la capture ===");
            sb.AppendLine(Environment.StackTrace);
        });

        var s = sb.ToString();
        // Truncation is by character count, not bytes: a 100,000-character report keeps its first
        // 98,304 characters (96 × 1024) plus the truncation marker.
        return s.Length <= MaxLongueur ? s : s.Substring(0, MaxLongueur) + "\n… (tronqué)";
    }

    private static void AppendException(System.Text.StringBuilder sb, Exception ex, int depth, string label, HashSet<Exception> vus)
    {
        // Depth is checked after the increment by the caller, so levels 0 to 25 are written, 26
        // levels in all; a repeated exception or a null cause ends the branch silently.
        if (ex is null || depth > MaxProfondeurChaine || !vus.Add(ex))
        {
            return;
        }

        // Two spaces per level: a cause at depth 3 is indented by 6 spaces, with its details 2
        // further in.
        var indent = new string(' ', depth * 2);
        // Chaque propriété est lue sous try/catch: une exception dont <see cref="Exception.Message"/>
        // lève ne doit pas arrêter la lecture des suites de la chaîne.
        Try(() => sb.AppendLine($"{indent}[{label}] {ex.GetType().FullName}: {ex.Message}"),
            () => sb.AppendLine($"{indent}[{label}] (exception illisible)"));
        Try(() => sb.AppendLine($"{indent}  HResult : 0x{ex.HResult:X8}"));
        Try(() =>
        {
            if (!string.IsNullOrEmpty(ex.Source))
            {
                sb.AppendLine($"{indent}  Source : {ex.Source}");
            }
        });
        Try(() =>
        {
            var site = ex.TargetSite;
            if (site is not null)
            {
                sb.AppendLine($"{indent}  Méthode : {site.DeclaringType?.FullName}.{site.Name}");
            }
        });
        Try(() =>
        {
            var data = ex.Data;
            if (data is not null && data.Count > 0)
            {
                var n = 0;
                foreach (DictionaryEntry e in ex.Data)
                {
                    // The counter is compared before incrementing, so exactly 50 entries are
                    // written and the 51st triggers the summary line with the full count.
                    if (n++ >= MaxDataEntries)
                    {
                        sb.AppendLine($"{indent}  Data : … ({ex.Data.Count} entrées)");
                        break;
                    }

                    sb.AppendLine($"{indent}  Data[{e.Key}] = {e.Value}");
                }
            }
        });
        Try(() =>
        {
            // Pile avec informations de fichier d'abord ; repli sur ex.StackTrace.
            string? stackText = null;
            try
            {
                // Asking for file info can fail when symbols are missing or unreadable; an empty
                // result also falls back to the plain StackTrace property.
                stackText = new StackTrace(ex, fNeedFileInfo: true).ToString();
            }
            catch
            {
                // Pile illisible — repli ci-dessous.
            }

            if (string.IsNullOrWhiteSpace(stackText))
            {
                stackText = ex.StackTrace;
            }

            if (!string.IsNullOrWhiteSpace(stackText))
            {
                sb.AppendLine($"{indent}  Pile :");
                // Splitting on '\n' and trimming '\r' handles both line-ending styles so each
                // frame gets the indentation on its own line.
                foreach (var line in stackText.Split('\n'))
                {
                    sb.AppendLine($"{indent}    {line.TrimEnd('\r')}");
                }
            }
        });
        // Only DbUpdateException produces output here; every other exception type returns at once.
        Try(() => AppendEntreesEf(sb, ex, indent));

        // Remonter la chaîne de causes : AggregateException expose plusieurs InnerExceptions,
        // ReflectionTypeLoadException expose ses LoaderExceptions ; sinon InnerException.
        if (ex is AggregateException agg && agg.InnerExceptions is { Count: > 0 })
        {
            var k = 0;
            foreach (var inner in agg.InnerExceptions)
            {
                AppendException(sb, inner, depth + 1, $"AggregateInner[{k++}]", vus);
            }
        }
        else if (ex is ReflectionTypeLoadException rtl && rtl.LoaderExceptions is { Length: > 0 })
        {
            var j = 0;
            foreach (var inner in rtl.LoaderExceptions)
            {
                AppendException(sb, inner, depth + 1, $"LoaderException[{j++}]", vus);
            }
        }
        else if (ex.InnerException is not null)
        {
            AppendException(sb, ex.InnerException, depth + 1, "InnerException", vus);
        }
    }

    /// <summary>
    /// Une <c>DbUpdateException</c> porte en général un message générique ("An error occurred while
    /// updating entries") alors que <c>ex.InnerException</c> porte la cause réelle — puis
    /// <c>Entries</c> liste les entités concernées par l'échec, ce qui donne le contexte
    /// métier (quel article? quel patient?) sans avoir à deviner à partir d'une stacktrace EF.
    /// </summary>
    private static void AppendEntreesEf(System.Text.StringBuilder sb, Exception ex, string indent)
    {
        // An empty Entries collection writes nothing, not even the heading.
        if (ex is not DbUpdateException { Entries: { Count: > 0 } entries })
        {
            return;
        }

        sb.AppendLine($"{indent}  Entités en faute :");
        var n = 0;
        foreach (var entree in entries)
        {
            // Null entries are skipped without consuming one of the 20 slots, so the limit counts
            // readable entries only.
            if (entree is null)
            {
                continue;
            }

            // The summary reports the total of Entries, nulls included, so it can exceed the
            // number of shown entries by more than the cut.
            if (n++ >= MaxEntreesEf)
            {
                sb.AppendLine($"{indent}    … ({entries.Count} entrées au total)");
                break;
            }

            Try(() => sb.AppendLine($"{indent}    - {entree.Metadata.ClrType.Name} [{entree.State}]"),
                () => sb.AppendLine($"{indent}    - (entrée illisible)"));
            Try(() =>
            {
                // Toutes les clés exposées, pas seulement « Id » : ProduitId, FacturationId,
                // PatientId... pour retrouver l'enregistrement concerné.
                foreach (var prop in entree.Properties)
                {
                    var name = prop.Metadata.Name;
                    // The ordinal suffix test already covers "Id"; names such as "Valid" also
                    // match because they end in "Id".
                    if (name == "Id" || name.EndsWith("Id", StringComparison.Ordinal))
                    {
                        // The current value is shown, which for a modified entity is the value
                        // being written, not the stored one.
                        sb.AppendLine($"{indent}      {name} = {prop.CurrentValue ?? "(null)"}");
                    }
                }
            });
        }
    }

    /// <summary>
    /// État mémoire/runtime/process au moment de l'erreur. Lectures 100% locales, jamais de réseau.
    /// Chaque propriété est lue sous try/catch, un environnement restreint qui refuserait
    /// l'une d'elles ne doit pas faire perdre le reste du rapport.
    /// </summary>
    public static string RuntimeState()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== État mémoire & runtime ===");

        Une(sb, "capturé_le", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        try
        {
            // Every counter is read through Une, so one refused property only marks its own line;
            // the outer catch covers the process handle itself being unavailable.
            using var p = Process.GetCurrentProcess();
            Une(sb, "working_set", () => Mo(p.WorkingSet64));
            Une(sb, "private_bytes", () => Mo(p.PrivateMemorySize64));
            Une(sb, "paged_bytes", () => Mo(p.PagedMemorySize64));
            Une(sb, "virtual_bytes", () => Mo(p.VirtualMemorySize64));
            Une(sb, "peak_working_set", () => Mo(p.PeakWorkingSet64));
            Une(sb, "handles", () => p.HandleCount);
            Une(sb, "threads", () => p.Threads.Count);
            Une(sb, "démarré_le", () => p.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
            Une(sb, "cpu_total", () => p.TotalProcessorTime);
        }
        catch
        {
            // Lecture des compteurs processus impossible (sandbox, accès refusé).
        }

        // Passing false avoids forcing a collection, which would change the very memory state
        // being captured.
        Une(sb, "gc_managé_total", () => Mo(GC.GetTotalMemory(forceFullCollection: false)));
        try
        {
            // Détail du tas managé : taille, mémoire engagée, fragmentation, charge mémoire.
            var info = GC.GetGCMemoryInfo();
            Une(sb, "gc_taille_tas", () => Mo(info.HeapSizeBytes));
            Une(sb, "gc_engagé", () => Mo(info.TotalCommittedBytes));
            Une(sb, "gc_fragmenté", () => Mo(info.FragmentedBytes));
            Une(sb, "gc_charge_mémoire", () => Mo(info.MemoryLoadBytes));
            Une(sb, "gc_mémoire_dispo", () => Mo(info.TotalAvailableMemoryBytes));
            Une(sb, "gc_seuil_haute_charge", () => Mo(info.HighMemoryLoadThresholdBytes));
            Une(sb, "gc_pause_pct", () => info.PauseTimePercentage);
        }
        catch
        {
            // GCMemoryInfo indisponible.
        }

        Une(sb, "gc_collectes_gen0", () => GC.CollectionCount(0));
        Une(sb, "gc_collectes_gen1", () => GC.CollectionCount(1));
        Une(sb, "gc_collectes_gen2", () => GC.CollectionCount(2));
        Une(sb, "gc_serveur", () => GCSettings.IsServerGC);
        Une(sb, "gc_mode_latence", () => GCSettings.LatencyMode);
        Une(sb, "clr_version", () => Environment.Version);
        Une(sb, "os", () => RuntimeInformation.OSDescription);
        Une(sb, "architecture", () => RuntimeInformation.ProcessArchitecture);
        Une(sb, "process_64bit", () => Environment.Is64BitProcess);
        Une(sb, "processeurs", () => Environment.ProcessorCount);
        Une(sb, "taille_page", () => Environment.SystemPageSize);
        // TickCount64 is milliseconds since boot, so 90,000,000 is shown as 1.01:00:00.
        Une(sb, "uptime_système", () => TimeSpan.FromMilliseconds(Environment.TickCount64));

        sb.AppendLine();
        sb.AppendLine("=== État application ===");
        Une(sb, "écran", () => DiagnosticContext.EcranCourant);
        Une(sb, "dernière_action", () => DiagnosticContext.LastAction);
        // An empty or blank user name is reported as "Admin", so this line cannot tell a missing
        // name from a real admin.
        Une(sb, "utilisateur", () => string.IsNullOrWhiteSpace(DiagnosticContext.CurrentUser) ? "Admin" : DiagnosticContext.CurrentUser);
        Une(sb, "session_admin", () => DiagnosticContext.IsAdminSession);
        Une(sb, "mode_install", () => DiagnosticContext.InstallMode);

        sb.AppendLine();
        sb.AppendLine("=== Assemblies chargées ===");
        try
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            // The sort uses NomSur so an assembly whose name throws sorts as an empty name instead
            // of aborting the whole list.
            Array.Sort(asms, (a, b) => string.Compare(NomSur(a), NomSur(b), StringComparison.OrdinalIgnoreCase));
            foreach (var a in asms)
            {
                try
                {
                    var n = a.GetName();
                    sb.AppendLine($"  {n.Name} {n.Version}");
                }
                catch
                {
                    // Assembly au nom illisible — ignorée.
                }
            }
        }
        catch
        {
            // Énumération impossible dans certains environnements restreints.
        }

        sb.AppendLine();
        sb.AppendLine("=== Pile du thread courant ===");
        Try(() => sb.AppendLine(Environment.StackTrace));

        return sb.ToString();
    }

    private static void Une(System.Text.StringBuilder sb, string cle, Func<object?> valeur)
    {
        try
        {
            // The value is evaluated here, inside the try, which is why every caller passes a
            // lambda rather than a value.
            sb.AppendLine($"{cle} : {valeur()}");
        }
        catch (Exception e)
        {
            sb.AppendLine($"{cle} : (illisible : {e.GetType().Name})");
        }
    }

    private static string NomSur(Assembly a) { try { return a.GetName().Name ?? ""; } catch { return ""; } }
    /// <summary>
    /// 1 Mo is 1,048,576 bytes: 5,242,880 bytes prints as "5.0 Mo (5,242,880 o)" with the current
    /// culture's separators.
    /// </summary>
    private static string Mo(long octets) => $"{octets / (1024.0 * 1024.0):N1} Mo ({octets:N0} o)";

    private static void Try(Action a, Action? repli = null)
    {
        try { a(); }
        catch { try { repli?.Invoke(); } catch { } }
    }
}
