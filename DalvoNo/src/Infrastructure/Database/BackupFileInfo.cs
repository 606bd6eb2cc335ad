namespace DalvoNo.Infrastructure.Database;

/// <summary>Fichier de sauvegarde d'une base trouvé dans le dossier de sauvegarde.</summary>
public class BackupFileInfo
{
    public string Database { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public long SizeBytes { get; set; }
}
