using Prism.Mvvm;

namespace DalvoNo.Models;

/// <summary>
/// Backup options. Each Backup*Db flag independently enables backing up one database.
/// </summary>
public class BackupSettings : BindableBase
{
    private string backupFolderPath;
    /// <summary>Chemin du dossier de sauvegarde. Vide = %LocalAppData%\DalvoNo\Backups.</summary>
    public string BackupFolderPath { get => backupFolderPath; set => SetProperty(ref backupFolderPath, value); }

    /// <summary>
    /// With the default 14 and one run a day at ScheduledHour, about two weeks of copies are kept
    /// per database.
    /// </summary>
    private int retentionCount = 14;
    /// <summary>Nombre de sauvegardes conservées par base — les plus anciennes sont supprimées.</summary>
    public int RetentionCount { get => retentionCount; set => SetProperty(ref retentionCount, value); }

    private bool backupDalvoNoDb = true;
    public bool BackupDalvoNoDb { get => backupDalvoNoDb; set => SetProperty(ref backupDalvoNoDb, value); }

    private bool backupChifaDb = true;
    public bool BackupChifaDb { get => backupChifaDb; set => SetProperty(ref backupChifaDb, value); }

    private bool backupMediaDb = true;
    public bool BackupMediaDb { get => backupMediaDb; set => SetProperty(ref backupMediaDb, value); }

    /// <summary>
    /// Default 2 runs the backup at 02:00; values outside 0 to 23 are not rejected by this setter.
    /// </summary>
    private int scheduledHour = 2;
    /// <summary>Heure quotidienne de la sauvegarde automatique (0-23).</summary>
    public int ScheduledHour { get => scheduledHour; set => SetProperty(ref scheduledHour, value); }

    /// <summary>Connection string Chifa capturée quand Chifa est allumé. Restauration via Chifa éteint.</summary>
    public string ChifaConnectionSnapshot { get => chifaConnectionSnapshot; set => SetProperty(ref chifaConnectionSnapshot, value); }
    /// <summary>
    /// Stored so a restore can still reach the Chifa database after Chifa has been turned off.
    /// </summary>
    private string chifaConnectionSnapshot;
}
