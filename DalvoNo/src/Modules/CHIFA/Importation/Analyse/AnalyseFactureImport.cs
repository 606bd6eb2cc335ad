using DalvoNo.Modules.Stock.Fiche;

namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>Les lignes d&apos;une facture, jugées une par une : exactement ce
/// qu&apos;Analyser affiche.</summary>
public sealed class AnalyseFactureImport
{
    /// <summary>L&apos;état global : il oriente le bandeau et le bouton.</summary>
    public required EtatFactureImport Etat { get; init; }

    /// <summary>Pourquoi c&apos;est bloqué. Vide si rien ne bloque.</summary>
    public string? Raison { get; init; }

    /// <summary>Ce qu&apos;il faut faire ensuite, en une seule phrase.</summary>
    public string? AFaire { get; init; }

    /// <summary>La pastille de la section, calculée depuis les mêmes lignes.</summary>
    public PastilleFiche Pastille { get; init; } = new();

    /// <summary>Les lignes, dans l&apos;ordre de la facture.</summary>
    public IReadOnlyList<LigneImportAnalysee> Lignes { get; init; } = [];

    public IReadOnlyList<LigneImportAnalysee> LignesJugees { get; init; } = [];

    /// <summary>
    /// Only Prete lines count here, so NbPretes plus NbBloquees can be less than Lignes.Count when
    /// other statuses exist.
    /// </summary>
    public int NbPretes => Lignes.Count(l => l.Statut is StatutLigneImport.Prete);
    /// <summary>
    /// Relies on each line's EstBloquee; a single blocked line makes EstImportable false whatever
    /// the state.
    /// </summary>
    public int NbBloquees => Lignes.Count(l => l.EstBloquee);

    /// <summary>
    /// Null and empty are treated alike, for Raison as for AFaire.
    /// </summary>
    public bool ARaison => !string.IsNullOrEmpty(Raison);
    public bool AAFaire => !string.IsNullOrEmpty(AFaire);

    /// <summary>Prêt à importer : état attendu et aucune ligne bloquée.</summary>
    public bool EstImportable =>
        Etat is EtatFactureImport.Nouvelle or EtatFactureImport.Incomplete
        && NbBloquees == 0;

    /// <summary>La vente liée, si la facture est déjà importée.</summary>
    public int? VenteId { get; init; }
    /// <summary>
    /// Only a positive id counts as a linked sale, while VenteTexte formats any non-null id, so a
    /// zero id shows text with AVente false.
    /// </summary>
    public bool AVente => VenteId is { } v && v > 0;
    public string VenteTexte => VenteId is { } v ? $"🧾 Vente n° {v}" : "";

    /// <summary>Vrai pour un état d&apos;import attendu — Nouvelle et Incomplete
    /// seulement.</summary>
    public bool ImportAttendu =>
        Etat is EtatFactureImport.Nouvelle or EtatFactureImport.Incomplete;
}
