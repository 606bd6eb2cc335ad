namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// Outcome of the local backup of one database: whether it succeeded and where its file is.
/// </summary>
public class BackupResult
{
    public string Database { get; set; } = "";
    public bool Success { get; set; }
    public string FilePath { get; set; } = "";
    public string Message { get; set; } = "";
}
