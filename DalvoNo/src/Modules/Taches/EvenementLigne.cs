using System.Globalization;
using System.Text.RegularExpressions;

namespace DalvoNo.Modules.Taches;

/// <summary>Une ligne du journal d'une tâche.</summary>
public sealed class EvenementLigne {
    public long Id { get; init; }
    public Guid TacheId { get; init; }
    public string? TacheTitre { get; init; }
    public DateTime Le { get; init; }
    public string Type { get; init; } = "";
    /// <summary>L'auteur de l'acte, tel qu'il est enregistré.</summary>
    public string Auteur { get; init; } = "";
    /// <summary>Vrai quand l'auteur est « Titulaire ».</summary>
    public bool EstDuTitulaire => Auteur == "Titulaire";
    public string? Texte { get; init; }
    /// <summary>Renseigné par la page : sous son compte, ses propres actes parlent à la première personne.</summary>
    public bool VousEtesLeTitulaire { get; set; }
    /// <summary>Un acte du titulaire est nommé par son titre — sous son compte, c'est « vous » qui s'impose ;<br/>
    /// et le verbe s'y accorde (« a » → « avez »), sans quoi on lirait « Vous a relancé ».</summary>
    public string AuteurAffiche => VousEtesLeTitulaire && EstDuTitulaire ? "Vous" : Auteur;
    /// <summary>
    /// Only a label starting with "a " is turned into "avez "; unknown types fall back to the raw
    /// Type text and stay as they are.
    /// </summary>
    public string LibelleAffiche => VousEtesLeTitulaire && EstDuTitulaire && Libelle.StartsWith("a ", StringComparison.Ordinal)
        ? "avez " + Libelle[2..] : Libelle;

    /// <summary>
    /// Any Type not listed here shows as its own raw value, so a new journal type still renders,
    /// untranslated.
    /// </summary>
    public string Libelle => Type switch {
        "Creee" => "a créé la tâche", "Affectee" => "a affecté la tâche", "Vue" => "a vu la tâche",
        "Prise" => "a pris la tâche", "EtapeCochee" => "a coché une étape", "EtapeDecochee" => "a décoché une étape",
        "PointAvancement" => "a fait un point", "Bloquee" => "a déclaré un blocage", "Debloquee" => "a débloqué",
        "Relancee" => "a relancé", "OuverteEquipe" => "a ouvert la tâche à l'équipe", "Escaladee" => "a prévenu le titulaire",
        "Commentaire" => "a commenté", "PieceJointe" => "a joint une pièce", "DeclareeFaite" => "a déclaré la tâche faite",
        "Validee" => "a validé", "Refusee" => "a refusé", "Rouverte" => "a rouvert", "Reprogrammee" => "a reprogrammé",
        "Reaffectee" => "a réaffecté", "Annulee" => "a annulé", "FermeeParLaBase" => "a constaté que c'est fait",
        "Avancement" => "a constaté un avancement",
        _ => Type
    };

    /// <summary><see cref="Texte"/> tel qu'on l'affiche — sans les marqueurs <c>[employe:N]</c><br/>
    /// qui désignent les destinataires d'un commentaire.</summary>
    public string? TexteAffiche => Texte is null ? null : Regex.Replace(Texte, @"\s*\[employe:\d+\]", "").Trim();
    /// <summary><c>false</c> quand, une fois les marqueurs retirés, il ne reste que du vide.</summary>
    public bool ATexte => !string.IsNullOrWhiteSpace(TexteAffiche);

    // --- Regroupement du fil d'activité : une série de relances d'un même auteur tient en une ligne ---

    /// <summary>Le dernier geste du regroupement.</summary>
    public DateTime? Jusqua { get; init; }
    /// <summary>
    /// A grouped line sorts and shows at its last gesture; a single line has no Jusqua and uses Le.
    /// </summary>
    public DateTime HeureFil => Jusqua ?? Le;

    /// <summary>Égal à 1 : l'acte a eu lieu là, ligne par ligne dans le journal de la tâche.<br/>
    /// Plus grand : une ligne du fil regroupe plusieurs gestes d'une même série.</summary>
    public int Repetitions { get; init; } = 1;
    /// <summary>Combien de tâches distinctes la série touche — affiché quand l'opérateur relance en lot.</summary>
    public int TachesDistinctes { get; init; } = 1;
    /// <summary>Posé par <see cref="FilActivite"/> pour une ligne regroupée du fil d'activité.</summary>
    public bool DansLeFil { get; init; }

    /// <summary>Le texte sous lequel la ligne s'affiche — un geste répété se dit en son nombre ou en nombre de tâches,<br/>
    /// avec son heure de début au fil, et ses heures de début et de fin au journal.</summary>
    public string LibelleLigne => Repetitions > 1 && Jusqua is { } fin
        ? (DansLeFil
            ? $"{(VousEtesLeTitulaire && EstDuTitulaire ? "avez relancé" : "a relancé")} {(TachesDistinctes > 1 ? CompteRenduTaches.Pluriel(TachesDistinctes, "tâche") : $"{Repetitions} fois")} (depuis {Le.ToString(fin.Date == Le.Date ? "HH:mm" : "dd/MM HH:mm", CultureInfo.InvariantCulture)})"
            : $"{(VousEtesLeTitulaire && EstDuTitulaire ? "avez relancé" : "a relancé")} {(TachesDistinctes > 1 ? CompteRenduTaches.Pluriel(TachesDistinctes, "tâche") : $"{Repetitions} fois")} ({Le.ToString(fin.Date == Le.Date ? "HH:mm" : "dd/MM HH:mm", CultureInfo.InvariantCulture)} → {fin.ToString(fin.Date == Le.Date ? "HH:mm" : "dd/MM HH:mm", CultureInfo.InvariantCulture)})")
        : LibelleAffiche;

    /// <summary>Une série de relances d'un même auteur réduite à une ligne — ses textes sont écartés.
    /// Les autres familles passent à l'identique.</summary>
    public static List<EvenementLigne> RegrouperRelances(IEnumerable<EvenementLigne> evenements) {
        // The input is walked once in its given order; only adjacent "Relancee" entries by the
        // same Auteur merge, so any other event between two reminders splits the series.
        var liste = evenements.ToList();
        var res = new List<EvenementLigne>();
        for (int i = 0; i < liste.Count; i++) {
            var e = liste[i];
            int j = i;
            if (e.Type == "Relancee")
                while (j + 1 < liste.Count && liste[j + 1].Type == "Relancee" && liste[j + 1].Auteur == e.Auteur)
                    j++;
            // A lone event, or any non-reminder, is passed through as the same instance, not
            // copied.
            if (j == i) { res.Add(e); continue; }
            // The merged line keeps the first event's Id and Le and takes Jusqua from the last
            // one; Le stays the start only when the list runs oldest first. Three reminders at
            // 09:00, 09:10 and 09:20 give Repetitions 3, shown as "09:00 → 09:20".
            res.Add(new EvenementLigne {
                Id = e.Id, TacheId = e.TacheId, TacheTitre = e.TacheTitre,
                Le = e.Le, Type = e.Type, Auteur = e.Auteur,
                Texte = null, Repetitions = j - i + 1, Jusqua = liste[j].Le,
                VousEtesLeTitulaire = e.VousEtesLeTitulaire,
            });
            // Skips past the merged entries; the loop's own increment then moves to the first
            // event after the series.
            i = j;
        }
        return res;
    }
}
