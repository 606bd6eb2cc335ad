namespace DalvoNo.Modules.Support;

/// <summary>Origine d'un signalement : saisi par l'employé ou produit par <see cref="CrashReporter"/>.</summary>
public enum IssueReportKind
{
    Manual,
    Automatic,
}

/// <summary>Nature d'une pièce jointe ; fixe le nom de sa partie à l'envoi (image_N, audio_N, log_N).</summary>
public enum IssueAttachmentKind
{
    Image,
    Audio,
    Log,
}
