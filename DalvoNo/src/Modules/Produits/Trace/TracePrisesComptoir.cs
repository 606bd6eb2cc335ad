using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Informations d'entête du produit affiché dans le panel de fiche.
/// </summary>
public sealed record ProduitTraceInfo
{
    /// <summary>
    /// Products are keyed by Guid, while lots in BlocageTrace and search results use an int LotId,
    /// so the two identifiers are never interchangeable.
    /// </summary>
    public Guid Id { get; init; }
    public string Nom { get; init; } = "";
    public string? CodeBarre { get; init; }
    /// <summary>
    /// Left at 0 when not set, since it is a non-nullable int.
    /// </summary>
    public int CodeCourt { get; init; }
    public string Type { get; init; } = "";
    public string? Dci { get; init; }
    public string? Dosage { get; init; }
    public string? Conditionnement { get; init; }
    public string? CodeCnas { get; init; }
    public string? Fabricant { get; init; }
    /// <summary>
    /// Null means no reference tariff, which is distinct from a tariff of zero.
    /// </summary>
    public decimal? TarifRef { get; init; }
    public bool Remboursable { get; init; }
    /// <summary>
    /// Actif and Supprime are independent flags, so a product can carry any combination of the two
    /// and display code must check both.
    /// </summary>
    public bool Actif { get; init; }
    public bool Supprime { get; init; }
    /// <summary>
    /// Decimal rather than int, so the stock can hold fractional quantities; search results carry
    /// their own Stock value alongside it.
    /// </summary>
    public decimal QteStockCache { get; init; }

    /// <summary>
    /// Nb d'unites par conditionnement.
    /// </summary>
    public int NbUnites { get; init; }

    /// <summary>
    /// Successeur designe en cas de remplacement.
    /// </summary>
    public Guid? Successeur { get; init; }

    /// <summary>
    /// Nom du successeur, <c>null</c> s'il n'y en a pas.
    /// </summary>
    public string? SuccesseurNom { get; init; }
}

/// <summary>
/// Vue d'un blocage, prete a la fiche.
/// </summary>
public sealed record BlocageTrace(
    int? LotId,
    string? Cible,
    decimal? Seuil,
    string? Motif,
    DateTime CreeLe)
{
    /// <summary>
    /// Description courte, lisible par l'operateur.
    /// </summary>
    public string Description => Seuil is { } s
        ? $"Réserve de {s:0.##}"
        : "Vente bloquée";
}

/// <summary>
/// Donnees brutes collectees pour construire la fiche de trace.
/// </summary>
public sealed class DonneesTrace
{
    /// <summary>
    /// Defaults to an empty record rather than null, so readers need no null check; an unset header
    /// shows Guid.Empty as Id and an empty Nom.
    /// </summary>
    public ProduitTraceInfo Produit { get; init; } = new();

    /// <summary>Lots du produit.</summary>
    public List<LotSource> Lots { get; init; } = [];

    /// <summary>Mouvements du produit.</summary>
    public List<TransactionSource> Transactions { get; init; } = [];

    /// <summary>Sorties du produit.</summary>
    public List<SortieSource> Sorties { get; init; } = [];

    /// <summary>Avoirs du produit.</summary>
    public List<AvoirSource> Avoirs { get; init; } = [];

    /// <summary>Ajustements d'inventaire.</summary>
    public List<AjustementSource> Ajustements { get; init; } = [];

    /// <summary>Cache des noms de depots.</summary>
    public Dictionary<int, string> Depots { get; init; } = [];

    /// <summary>
    /// Blocages (reserve, vente bloquee) sur ce produit.
    /// </summary>
    public List<BlocageTrace> Blocages { get; init; } = [];
}

/// <summary>
/// Resultat d'une recherche produit ou lot.
/// </summary>
public sealed record ResultatRechercheTrace(
    Guid ProduitId,
    int? LotId,
    string Libelle,
    string? Detail,
    decimal Stock);
