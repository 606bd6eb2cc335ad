using System.IO;
using System.Text;

namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Un signe classé depuis un événement fichier : ce qu'il est, d'où il vient et quand.
/// </summary>
public sealed record SigneFichier(
    DateTime Instant,
    TypeSigne Type,
    string Chemin,
    string? Detail = null)
{
    /// <summary>Dossier du signe.</summary>
    public string Dossier => DetecteurChiffrement.DossierDe(Chemin);
}

/// <summary>
/// Verdict d'une fenêtre de signes : l'ensemble des raisons pour lesquelles le dossier
/// surveillé a l'air victime d'un rançongiciel (chemins concernés inclus, pour l'alerte).
/// </summary>
public sealed class VerdictDetection
{
    /// <summary>Vrai dès qu'au moins un motif d'attaque a été retenu dans la fenêtre.</summary>
    public bool Attaque { get; init; }

    /// <summary>Motifs livrés au pharmacien.</summary>
    public IReadOnlyList<string> Signes { get; init; } = Array.Empty<string>();

    /// <summary>Un fichier-appât a été touché dans la fenêtre.</summary>
    public bool AppatTouche { get; init; }

    /// <summary>Nombre de fichiers nouveaux ou renommés en extension suspecte dans la fenêtre.</summary>
    public int RenommagesSuspects { get; init; }

    /// <summary>Nombre de dossiers distincts où une note de rançon a été déposée.</summary>
    public int DossiersAvecNote { get; init; }

    /// <summary>Le tampon d'événements a débordé dans la fenêtre.</summary>
    public bool Debordement { get; init; }

    /// <summary>Aucun signe : rien à dire.</summary>
    public static readonly VerdictDetection Rien = new();
}

/// <summary>
/// Détection de documents chiffrés par rançongiciel : un événement fichier brut
/// (<see cref="EvenementFichier"/>) est classé en un signe (<see cref="SigneFichier"/>) par
/// <see cref="Classer"/>, les signes sont rassemblés par <see cref="FenetreSignes"/> et jugés
/// en un verdict par <see cref="Evaluer"/>.
///
/// Trois moyens indépendants, pour ne pas dépendre d'un seul motif :
/// - <b>Fichiers-appât</b> (<see cref="AppatsDetection"/>) : les modifier, les renommer ou les
///   supprimer est un signe fort à lui seul.
/// - <b>Renommages en extension suspecte</b> : extensions aléatoires de quelques caractères,
///   extensions connues de familles de rançongiciels, ou extensions portant une adresse ou un
///   identifiant entre crochets.
/// - <b>Notes de rançon</b> : un fichier au nom évocateur déposé dans plusieurs dossiers.
/// </summary>
public static class DetecteurChiffrement
{
    /// <summary>Borne basse d'une extension aléatoire de rançongiciel.</summary>
    public const int ExtensionAleatoireMin = 4;

    /// <summary>Borne haute d'une extension aléatoire de rançongiciel.</summary>
    public const int ExtensionAleatoireMax = 10;

    /// <summary>Nombre d'exemples cités dans un constat.</summary>
    private const int ExemplesParConstat = 3;

    /// <summary>
    /// Classement d'un événement fichier en un signe, chacun porté par sa date :
    /// - fichier-appât modifié, renommé ou supprimé → <see cref="TypeSigne.Appat"/> ;
    /// - tampon d'événements débordé → <see cref="TypeSigne.Debordement"/> ;
    /// - création ou renommage en note de rançon → <see cref="TypeSigne.NoteRancon"/> ;
    /// - création ou renommage en extension suspecte → <see cref="TypeSigne.RenommageSuspect"/>.
    /// Autre chose → pas un signe.
    /// </summary>
    public static SigneFichier? Classer(EvenementFichier e, ReglesDetection regles)
    {
        if (e == null || regles == null)
            return null;
        // An overflow is classified before the empty-path check, because it can arrive without a
        // path.
        if (e.Type == TypeEvenementFichier.Debordement)
            return new SigneFichier(e.Instant, TypeSigne.Debordement, e.Chemin ?? "", "tampon d'événements débordé");
        if (string.IsNullOrEmpty(e.Chemin))
            return null;

        // The old path is checked as well, so renaming a bait to a different name is still caught
        // even though the new name is no longer a bait.
        if (EstAppat(e.Chemin, regles) || (e.AncienChemin != null && EstAppat(e.AncienChemin, regles)))
        {
            string? action = e.Type switch
            {
                TypeEvenementFichier.Modifie => "modifié",
                TypeEvenementFichier.Renomme => $"renommé en « {Path.GetFileName(e.Chemin)} »",
                TypeEvenementFichier.Supprime => "supprimé",
                _ => null
            };
            // Bait creation and other event types give no sign, so Poser recreating a bait does
            // not raise an alarm. The sign uses the old path, so a rename is reported against the
            // bait's name.
            return action == null ? null : new SigneFichier(e.Instant, TypeSigne.Appat, e.AncienChemin ?? e.Chemin, action);
        }

        // Bait checks come before exclusions, so a bait inside an excluded folder is still
        // watched.
        if (EstExclu(e.Chemin, regles))
            return null;
        var nom = Path.GetFileName(e.Chemin);
        // Names starting with "~" or ".", and names with no extension, are dropped before any
        // test. This means a ransom note with no extension is never seen.
        if (EstTemporaire(nom))
            return null;

        if (e.Type is TypeEvenementFichier.Cree or TypeEvenementFichier.Renomme)
        {
            // The note test runs first, so a file that is both a note and has a suspicious
            // extension counts as a note.
            if (EstNoteRancon(nom, out bool forte))
                return new SigneFichier(e.Instant, TypeSigne.NoteRancon, e.Chemin, forte ? "forte" : "faible");
            if (EstExtensionSuspecte(Extension(nom)))
            {
                var detail = e.AncienChemin != null
                    ? $"{Path.GetFileName(e.AncienChemin)} → {nom}"
                    : "créé : " + nom;
                return new SigneFichier(e.Instant, TypeSigne.RenommageSuspect, e.Chemin, detail);
            }
        }
        return null;
    }

    /// <summary>
    /// Verdict des signes d'une fenêtre (<paramref name="signes"/>), l'instant <paramref name="maintenant"/> tranchant leur âge :
    /// - un fichier-appât touché : signe fort à lui seul ;
    /// - un débordement du tampon d'événements dans la fenêtre de rafale ;
    /// - des fichiers renommés/créés en extension suspecte en rafale (≥ seuil, dans la fenêtre
    ///   de rafale) : du chiffrement en cours ;
    /// - une note de rançon forte dans ≥ seuil dossiers, ou une note quelconque dans ≥ deux fois
    ///   le seuil.
    /// </summary>
    public static VerdictDetection Evaluer(IReadOnlyList<SigneFichier> signes, ReglesDetection regles, DateTime maintenant)
    {
        if (signes == null || signes.Count == 0 || regles == null)
            return VerdictDetection.Rien;
        var raisons = new List<string>();
        bool appatTouche = false;
        bool debordement = false;
        var depuisRafale = maintenant - regles.FenetreRafale;
        var depuisNotes = maintenant - regles.FenetreNotes;
        // Un fichier renommé n'est retenu qu'une fois par chemin ; on garde le dernier.
        var renommes = new Dictionary<string, SigneFichier>(StringComparer.OrdinalIgnoreCase);
        var motsForts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var notesVues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? nomNote = null;
        foreach (var s in signes)
        {
            switch (s.Type)
            {
                case TypeSigne.Appat:
                    appatTouche = true;
                    raisons.Add($"Fichier-appât {s.Detail} : {s.Chemin}");
                    break;
                case TypeSigne.Debordement:
                    // Overflow and rename signs only count within the burst window, which is
                    // measured back from "maintenant". Notes use their own window.
                    if (s.Instant >= depuisRafale)
                    {
                        debordement = true;
                        raisons.Add($"Trop d'événements fichiers pour être lus ({s.Chemin}) : activité anormalement intense.");
                    }
                    break;
                case TypeSigne.RenommageSuspect:
                    if (s.Instant >= depuisRafale)
                        renommes[s.Chemin] = s;
                    break;
                case TypeSigne.NoteRancon:
                    if (s.Instant >= depuisNotes)
                    {
                        // Notes are counted by folder, not by file. Three notes in one folder
                        // count as one.
                        notesVues.Add(s.Dossier);
                        if (s.Detail == "forte") motsForts.Add(s.Dossier);
                        // Only the first note's name is kept for the message.
                        nomNote ??= Path.GetFileName(s.Chemin);
                    }
                    break;
            }
        }
        // For example, with SeuilRafale 20, twenty distinct renamed paths within the burst window
        // trigger the verdict. Nineteen do not.
        bool rafale = renommes.Count >= regles.SeuilRafale;
        if (rafale)
        {
            // Up to three of the most frequent extensions are listed. Paths with no extension are
            // left out of the list but still count toward the total.
            var extensions = renommes.Values.Select(v => Extension(v.Chemin)).Where(x => x.Length > 0).GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).Take(ExemplesParConstat);
            var exemples = renommes.Values.OrderBy(v => v.Instant).Take(ExemplesParConstat).Select(v => v.Detail);
            raisons.Add($"{renommes.Count} fichiers renommés ou créés en {string.Join(", ", extensions)} en {regles.FenetreRafale.TotalSeconds:0} s" +
                        $" (ex. {string.Join(" ; ", exemples)}).");
        }
        // For example, with SeuilDossiersNotes 3, strong notes in 3 folders are enough, while
        // weak-only notes need 6 folders.
        bool notes = motsForts.Count >= regles.SeuilDossiersNotes ||
                     (notesVues.Count >= regles.SeuilDossiersNotes * 2);
        if (notes)
            raisons.Add($"Note de rançon « {nomNote} » déposée dans {notesVues.Count} dossiers.");

        // With no motive, the counts are still returned so the caller can see how close the
        // activity came to a threshold.
        if (!(appatTouche || rafale || notes || debordement))
            return new VerdictDetection { RenommagesSuspects = renommes.Count, DossiersAvecNote = notesVues.Count };
        return new VerdictDetection
        {
            Attaque = true,
            Signes = raisons,
            AppatTouche = appatTouche,
            RenommagesSuspects = renommes.Count,
            DossiersAvecNote = notesVues.Count,
            Debordement = debordement
        };
    }

    /// <summary>
    /// Analyse complète d'un flux d'événements : classer chaque événement, l'ajouter à la
    /// fenêtre, juger. S'arrête au premier verdict d'attaque ; sinon le dernier verdict fait foi.
    /// </summary>
    public static VerdictDetection Analyser(IEnumerable<EvenementFichier> flux, ReglesDetection regles)
    {
        var fenetre = new FenetreSignes(regles);
        var verdict = VerdictDetection.Rien;
        // A null stream is treated as empty and gives "Rien".
        foreach (var e in flux ?? Enumerable.Empty<EvenementFichier>())
        {
            var signe = Classer(e, regles);
            if (signe == null)
                continue;
            // Each sign is judged at its own instant, so the result does not depend on the
            // wall-clock time of the analysis.
            verdict = fenetre.Ajouter(signe);
            if (verdict.Attaque)
                return verdict;
        }
        return verdict;
    }

    /// <summary>Vrai si ce chemin est un des appâts.</summary>
    public static bool EstAppat(string? chemin, ReglesDetection regles)
    {
        if (regles?.Appats == null || regles.Appats.Count == 0 || string.IsNullOrEmpty(chemin))
            return false;
        // When the set is a HashSet, its own comparer decides. Otherwise the comparison ignores
        // case.
        if (regles.Appats is HashSet<string> ens)
            return ens.Contains(chemin);
        return regles.Appats.Any(a => string.Equals(a, chemin, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Vrai si le chemin est hors de portée de la surveillance : chemin vide, sous un dossier
    /// exclu, ou dont un des dossiers intermédiaires est un segment exclu.
    /// Comparaison insensible à la casse.
    /// </summary>
    public static bool EstExclu(string? chemin, ReglesDetection regles)
    {
        if (string.IsNullOrEmpty(chemin))
            return true;
        var c = chemin.Replace('/', '\\');
        if (regles?.DossiersExclus != null)
        {
            foreach (var d in regles.DossiersExclus)
            {
                if (string.IsNullOrWhiteSpace(d))
                    continue;
                var dn = d.Replace('/', '\\').TrimEnd('\\');
                // Comparing against the prefix plus a separator keeps "C:\Dossier" from excluding
                // "C:\Dossier2".
                if (c.StartsWith(dn + "\\", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c, dn, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        // Dossiers intermédiaires du chemin : leur position dans l'arborescence varie.
        int fin = c.LastIndexOf('\\');
        // A path with no separator, or with only a leading one, has no intermediate folder to
        // test.
        if (fin <= 0)
            return false;
        int debut = 0;
        for (int i = 0; i <= fin; i++)
        {
            if (c[i] != '\\')
                continue;
            // Only folder segments are tested, because the loop stops at the last separator. For
            // "C:\A\B\f.txt" it tests "C:", "A" and "B", never "f.txt". The "i > debut" check
            // skips the empty segments left by doubled separators.
            if (i > debut && ReglesDetection.SegmentsExclus.Contains(c.Substring(debut, i - debut)))
                return true;
            debut = i + 1;
        }
        return false;
    }

    /// <summary>Vrai pour un fichier temporaire, caché ou sans extension (<c>~$</c>, <c>.</c>…).</summary>
    public static bool EstTemporaire(string nom)
    {
        if (string.IsNullOrEmpty(nom))
            return true;
        char c = nom[0];
        if (c == '~' || c == '.')
            return true;
        return Extension(nom).Length == 0;
    }

    /// <summary>Extension en minuscules (avec le point), chaîne vide si absente.</summary>
    public static string Extension(string nomOuChemin)
    {
        if (string.IsNullOrEmpty(nomOuChemin))
            return string.Empty;
        var nom = nomOuChemin;
        int coupure = nom.LastIndexOfAny(new[] { '\\', '/' });
        if (coupure >= 0)
            nom = nom.Substring(coupure + 1);
        int point = nom.LastIndexOf('.');
        // A leading dot or a trailing dot gives no extension: ".bashrc" → "", "a." → "", and
        // "x.tar.gz" → ".gz".
        if (point <= 0 || point == nom.Length - 1)
            return string.Empty;
        return nom.Substring(point).ToLowerInvariant();
    }

    /// <summary>
    /// Vrai pour une extension typique d'un fichier chiffré par rançongiciel : extension connue
    /// de famille (<see cref="ReglesDetection.ExtensionsRancongiciel"/>), extension portant
    /// <c>@</c> ou <c>[</c>, ou quelques caractères aléatoires hors des extensions connues.
    /// </summary>
    public static bool EstExtensionSuspecte(string extension)
    {
        if (string.IsNullOrEmpty(extension))
            return false;
        // Known family extensions and "@" or "[" are tested before the list of ordinary
        // extensions, so they stay suspicious even if listed there.
        if (ReglesDetection.ExtensionsRancongiciel.Contains(extension))
            return true;
        // Extension portant une adresse ou un identifiant entre crochets.
        if (extension.IndexOf('@') >= 0 || extension.IndexOf('[') >= 0)
            return true;
        if (ReglesDetection.ExtensionsConnues.Contains(extension))
            return false;
        var reste = extension.TrimStart('.');
        // The length is measured without the dot. ".abcd" (4) to ".abcdefghij" (10) qualify, while
        // ".abc" does not.
        if (reste.Length < ExtensionAleatoireMin || reste.Length > ExtensionAleatoireMax)
            return false;
        foreach (var c in reste)
            if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                return false;
        return true;
    }

    /// <summary>Mots <b>faibles</b> de la note de rançon : fréquents aussi dans des noms de fichiers légitimes.</summary>
    private static readonly System.Collections.Generic.HashSet<string> MotsFaibles =
        new(StringComparer.Ordinal) { "READM", "READTHIS", "INSTRUCTION", "ATTENTION", "WARNING", "PAYMENT" };

    /// <summary>
    /// Vrai pour un fichier au nom de note de rançon (un des <see cref="ReglesDetection.MotsNoteRancon"/>
    /// avec une extension de <see cref="ReglesDetection.ExtensionsNoteRancon"/>). <paramref name="forte"/>
    /// est vrai si un mot trouvé n'est pas un mot faible.
    /// </summary>
    public static bool EstNoteRancon(string nom, out bool forte)
    {
        forte = false;
        if (string.IsNullOrEmpty(nom))
            return false;
        if (!ReglesDetection.ExtensionsNoteRancon.Contains(Extension(nom)))
            return false;
        // Letters and digits are kept and upper-cased, so "read_me!.txt" becomes "README" and
        // matches regardless of separators or case.
        var racine = Path.GetFileNameWithoutExtension(nom);
        var sb = new StringBuilder(racine.Length);
        foreach (var c in racine)
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToUpperInvariant(c));
        var propre = sb.ToString();
        if (propre.Length == 0)
            return false;
        bool trouve = false;
        foreach (var m in ReglesDetection.MotsNoteRancon)
        {
            if (propre.IndexOf(m, StringComparison.Ordinal) < 0)
                continue;
            trouve = true;
            // One strong word is enough. The search stops there, so "forte" stays true even if
            // weak words are also present.
            if (!MotsFaibles.Contains(m))
            {
                forte = true;
                break;
            }
        }
        return trouve;
    }

    /// <summary>Dossier d'un chemin de fichier (chaîne vide si le chemin est nu).</summary>
    internal static string DossierDe(string chemin)
    {
        if (string.IsNullOrEmpty(chemin))
            return string.Empty;
        int i = chemin.LastIndexOfAny(new[] { '\\', '/' });
        // A separator at index 0, as in "\f.txt", gives an empty folder, the same as a bare name.
        return i > 0 ? chemin.Substring(0, i) : string.Empty;
    }
}

/// <summary>
/// Fenêtre glissante des signes récents, jugée à chaque ajout.
///
/// Discipline mémoire : capacité fixe, les signes périmés sortent à chaque ajout.
/// </summary>
public sealed class FenetreSignes
{
    /// <summary>Capacité maximale de la fenêtre (les signes les plus anciens sortent).</summary>
    public const int Capacite = 2048;

    private readonly ReglesDetection _regles;
    private readonly TimeSpan _duree;
    private readonly List<SigneFichier> _signes = new();

    /// <summary>Nouvelle fenêtre pour ces règles (durée : la plus longue des deux fenêtres).</summary>
    public FenetreSignes(ReglesDetection regles)
    {
        _regles = regles ?? throw new ArgumentNullException(nameof(regles));
        // The window keeps signs for the longer of the two durations. Evaluer then filters each
        // kind by its own duration.
        _duree = regles.FenetreRafale > regles.FenetreNotes ? regles.FenetreRafale : regles.FenetreNotes;
    }

    /// <summary>Nombre de signes actuellement retenus.</summary>
    public int Count => _signes.Count;

    /// <summary>
    /// Retient un signe, sort ceux qui dépassent la fenêtre à l'instant du signe, puis juge.
    /// Sans signe, juge les signes retenus. Capacité fixe ; les signes d'appât ne sortent pas
    /// avec l'âge.
    /// </summary>
    /// <param name="juger">Quand <c>false</c> : la fenêtre glisse, sans jugement.</param>
    public VerdictDetection Ajouter(SigneFichier signe, bool juger = true)
    {
        if (signe == null)
            return juger ? DetecteurChiffrement.Evaluer(_signes, _regles, _signes.Count == 0 ? DateTime.MaxValue : _signes.Max(s => s.Instant)) : VerdictDetection.Rien;
        var depuis = signe.Instant - _duree;
        // Age is measured from the new sign's instant, not the clock. Bait signs never age out, so
        // a touched bait keeps the verdict an attack until Vider is called.
        _signes.RemoveAll(s => s.Type != TypeSigne.Appat && s.Instant < depuis);
        if (_signes.Count >= Capacite)
            _signes.RemoveRange(0, _signes.Count - Capacite + 1);
        _signes.Add(signe);
        return juger ? DetecteurChiffrement.Evaluer(_signes, _regles, signe.Instant) : VerdictDetection.Rien;
    }

    /// <summary>Vide la fenêtre.</summary>
    public void Vider() => _signes.Clear();
}
