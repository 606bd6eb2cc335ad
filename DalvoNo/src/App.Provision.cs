using DalvoNo.Infrastructure.Protection;
using DalvoNo.Models;
using DalvoNo.Modules.Support;
using DalvoNo.Setup;

namespace DalvoNo;

public partial class App
{
    /// <summary>
    /// Processus élevé lancé par <see cref="TryElevatedProvision"/> : installe le worker de
    /// sauvegarde protégé et repointe sa tâche, puis les services protégés. Code 0 si les deux passent.
    /// </summary>
    partial void ProvisionnerServices(ref int codeSortie)
    {
        try
        {
            var exe = Environment.ProcessPath!;
            AutoProtectionWorker.ExecuterAsync(exe, ReglagesProteges.LireWorker(), () => BackupSettingsService.Load())
                .GetAwaiter().GetResult();
            AutoProtectionServices.ExecuterAsync(null, processusEstAgent: false).GetAwaiter().GetResult();
            codeSortie = 0;
        }
        catch (Exception ex)
        {
            CrashReporter.Report(ex, "Provisionnement élevé");
        }
    }
}
