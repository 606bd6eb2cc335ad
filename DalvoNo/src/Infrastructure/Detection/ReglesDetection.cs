namespace DalvoNo.Infrastructure.Detection;

/// <summary>État d'un fichier-appât par rapport à son contenu attendu (<see cref="AppatsDetection.Verifier"/>).</summary>
public enum EtatAppat
{
    Intact,
    Modifie,
    Absent,
    Illisible,
}

/// <summary>Nature d'un signe tiré d'un événement fichier (<see cref="DetecteurChiffrement.Classer"/>).</summary>
public enum TypeSigne
{
    /// <summary>Fichier-appât modifié, renommé ou supprimé.</summary>
    Appat,
    /// <summary>Tampon d'événements débordé.</summary>
    Debordement,
    /// <summary>Note de rançon créée ou renommée.</summary>
    NoteRancon,
    /// <summary>Fichier créé ou renommé en extension suspecte.</summary>
    RenommageSuspect,
}

/// <summary>
/// Règles de la détection de chiffrement : fenêtres et seuils des verdicts, dossiers exclus et
/// appâts (par surveillance), et listes communes d'extensions et de mots.
/// </summary>
public sealed class ReglesDetection
{
    /// <summary>Fenêtre où se comptent les renommages suspects et les débordements.</summary>
    public TimeSpan FenetreRafale { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Nombre de fichiers distincts renommés en extension suspecte, dans la fenêtre, qui fait une attaque.</summary>
    public int SeuilRafale { get; init; } = 20;

    /// <summary>Fenêtre où se comptent les notes de rançon.</summary>
    public TimeSpan FenetreNotes { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Nombre de dossiers avec une note forte qui fait une attaque (le double pour des notes faibles).</summary>
    public int SeuilDossiersNotes { get; init; } = 3;

    /// <summary>Dossiers hors surveillance (et leurs sous-dossiers).</summary>
    public IReadOnlyList<string> DossiersExclus { get; init; } = Array.Empty<string>();

    /// <summary>Chemins des fichiers-appât posés.</summary>
    public ISet<string> Appats { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Extensions laissées par des familles de rançongiciels connues.</summary>
    public static readonly HashSet<string> ExtensionsRancongiciel = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locky", ".wncry", ".wnry", ".wcry", ".crypt", ".crypted", ".encrypted", ".enc", ".locked",
        ".cerber", ".zepto", ".odin", ".ryk", ".ryuk", ".conti", ".lockbit", ".phobos", ".djvu",
        ".makop", ".dharma", ".crysis", ".wallet", ".basta", ".akira", ".hive", ".royal", ".medusa",
    };

    /// <summary>Extensions ordinaires de quatre lettres ou plus, qui ne sont pas suspectes.</summary>
    public static readonly HashSet<string> ExtensionsConnues = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xltx", ".pptx", ".jpeg", ".tiff", ".webp", ".heic",
        ".json", ".html", ".xaml", ".yaml", ".toml", ".aspx", ".accdb", ".sqlite", ".config", ".manifest",
        ".cache", ".backup", ".dump", ".partial", ".crdownload", ".download", ".lock", ".temp", ".woff",
        ".woff2", ".blob", ".data", ".index", ".meta", ".info", ".text", ".mpeg", ".flac", ".nupkg",
        ".appx", ".msix",
    };

    /// <summary>Extensions sous lesquelles se déposent les notes de rançon.</summary>
    public static readonly HashSet<string> ExtensionsNoteRancon = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".html", ".htm", ".hta", ".rtf",
    };

    /// <summary>
    /// Mots (majuscules, sans séparateurs) des noms de notes de rançon ; les six derniers sont
    /// les mots faibles de <see cref="DetecteurChiffrement"/>.
    /// </summary>
    public static readonly string[] MotsNoteRancon =
    [
        "DECRYPT", "RANSOM", "RESTOREFILES", "RECOVERFILES", "HOWTORECOVER", "HOWTORESTORE",
        "YOURFILES", "FILESENCRYPTED", "UNLOCKFILES",
        "READM", "READTHIS", "INSTRUCTION", "ATTENTION", "WARNING", "PAYMENT",
    ];

    /// <summary>Dossiers intermédiaires jamais surveillés, où qu'ils soient (corbeille, dépôts de sources, temporaires).</summary>
    public static readonly HashSet<string> SegmentsExclus = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin", "System Volume Information", ".git", ".svn", "node_modules", "Temp",
    };
}
