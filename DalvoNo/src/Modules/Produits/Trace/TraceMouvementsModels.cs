namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Tuile de synthèse au-dessus du tableau Trace des mouvements (somme des écarts par filtre...).</summary>
public sealed record Tuile(string Titre, string Valeur, string? SousTitre = null,
    TonTuile Ton = TonTuile.Neutre, string? Infobulle = null);

/// <summary>Pastille d'un motif (un mouvement "neutre" peut en cumuler plusieurs). Le Ton reflète
/// la gravité de l'ANOMALIE (Neutre = info purement descriptive non comptée dans la pastille d'état).</summary>
public sealed record Pastille(string Texte, TonTuile Ton = TonTuile.Neutre, string? Infobulle = null);

/// <summary>Option d'un filtre rapide : un libellé et un prédicat ("garde" un mouvement).</summary>
public sealed record OptionFiltre(string Libelle, Func<MouvementTrace, bool> Garde)
{
    /// <summary>
    /// A record's generated ToString would list every member, including the delegate, so lists
    /// showing this option without a template would display that text instead of the label.
    /// </summary>
    public override string ToString() => Libelle;
}

/// <summary>Option de période ; <c>Jours = null</c> = tout l'historique.</summary>
public sealed record OptionPeriode(string Libelle, int? Jours)
{
    /// <summary>
    /// Same reason as the filter option: lists show only the label, and a null Jours still shows
    /// its label.
    /// </summary>
    public override string ToString() => Libelle;
}
