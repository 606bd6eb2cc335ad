
namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Synthèse agrégée de la traçabilité d'un produit.</summary>
/// <remarks>
/// Compose les indicateurs de flux (entrées/sorties), de stock et de péremption, les agrégats
/// par période, par contact et par lot.
/// Les dérivés calculés (taux, marge, part) sont exposés en propriétés à l'aval
/// plutôt qu'en paramètres de construction — ils découlent déterministement des inputs.
/// </remarks>
public sealed class SyntheseTrace
{
    // —— Stock / mouvements (cumul toutes périodes) ——
    public decimal Stock { get; init; }
    public decimal Recu { get; init; }
    public decimal Vendu { get; init; }
    public decimal VenduChifa { get; init; }
    public decimal VenduLibre { get; init; }
    public decimal Retours { get; init; }
    public decimal Avoirs { get; init; }
    public decimal Pertes { get; init; }
    public decimal Ajustements { get; init; }

    // —— Vitesse de vente sur fenêtres glissantes ——
    public decimal Vendu30j { get; init; }
    public decimal Vendu90j { get; init; }
    public decimal Vendu365j { get; init; }
    public decimal MoyenneMensuelle { get; init; }

    /// <summary>
    /// Nullable so that an unknown coverage stays distinct from zero days; zero would mean no
    /// coverage at all.
    /// </summary>
    public int? CouvertureJours { get; init; }

    // —— Fenêtre de présence & chronologie ——
    public DateTime? PremiereEntree { get; init; }
    public DateTime? DerniereEntree { get; init; }
    public DateTime? DerniereVente { get; init; }
    /// <summary>
    /// Null stays distinct from 0, which would mean a sale happened today.
    /// </summary>
    public int? JoursSansVente { get; init; }

    // —— Péremption & lots ——
    public int NbLots { get; init; }
    public int NbLotsEnStock { get; init; }
    public decimal QtePerimeeEnStock { get; init; }
    public DateTime? ProchainePeremption { get; init; }
    /// <summary>
    /// Null whenever ProchainePeremption is null, so consumers check for null rather than relying
    /// on a sentinel value.
    /// </summary>
    public int? JoursProchainePeremption { get; init; }
    public decimal QteProchePeremption { get; init; }

    // —— Cardinalités ——
    public int NbClients { get; init; }
    public int NbPassages { get; init; }
    public int NbFournisseurs { get; init; }

    // —— Économique ——
    public decimal? DernierCout { get; init; }
    public decimal? CoutMoyenPondere { get; init; }
    public decimal? PrixVenteActuel { get; init; }

    /// <summary>Marge unitaire (prix vente actuel − dernier coût). <c>null</c> si l'un des deux prix manque ou si le dernier coût n'est pas positif.</summary>
    public decimal? MargeUnitaire =>
        PrixVenteActuel is { } pv && DernierCout is { } cb and > 0m ? pv - cb : null;

    /// <summary>Marge relative (<c>MargeUnitaire / DernierCout</c>). <c>null</c> si la marge est indéfinie.</summary>
    public double? MargePourcent =>
        MargeUnitaire is { } m && DernierCout is { } cb and > 0m ? (double)(m / cb) : null;

    /// <summary>
    /// Nullable like the cost fields, so a missing valuation is not mistaken for a stock worth
    /// zero.
    /// </summary>
    public decimal? ValeurStock { get; init; }
    public int? DelaiMoyenEcoulementJours { get; init; }

    // —— Agrégats par période ——
    public IReadOnlyList<BarreMois> VentesParMois { get; init; } = Array.Empty<BarreMois>();

    // —— Contacts (clients/fournisseurs distincts) ——
    public IReadOnlyList<ClientTrace> Clients { get; init; } = Array.Empty<ClientTrace>();
    public IReadOnlyList<FournisseurTrace> Fournisseurs { get; init; } = Array.Empty<FournisseurTrace>();

    // —— Lots & péremption ——
    public IReadOnlyList<LotResume> Lots { get; init; } = Array.Empty<LotResume>();

    // —— Décomposition par source / destination des mouvements ——
    public IReadOnlyList<PartFlux> Provenance { get; init; } = Array.Empty<PartFlux>();
    /// <summary>
    /// Mirrors Provenance: the same PartFlux shape, describing where outgoing movements went
    /// instead of where incoming ones came from.
    /// </summary>
    public IReadOnlyList<PartFlux> Destination { get; init; } = Array.Empty<PartFlux>();

    // —— Dérivés pour les vues détaillées ——
    /// <summary>Part du Chifa dans les ventes (<c>VenduChifa / Vendu</c>, 0 si <c>Vendu = 0</c>).</summary>
    public double PartChifa => Vendu > 0m ? (double)(VenduChifa / Vendu) : 0d;

    /// <summary>Taux de perte relatif à la quantité reçue (0 si <c>Recu = 0</c>).</summary>
    public double TauxPerte => Recu > 0m ? (double)(Pertes / Recu) : 0d;

    /// <summary>Taux de retour relatif à la quantité vendue (0 si <c>Vendu = 0</c>).</summary>
    public double TauxRetour => Vendu > 0m ? (double)(Retours / Vendu) : 0d;
}

/// <summary>Ligne agrégée « fournisseur » derrière les réceptions du produit.</summary>
public sealed record FournisseurTrace(
    string Nom,
    decimal QteRecue,
    int Receptions,
    DateTime Derniere,
    decimal DernierCout,
    decimal CoutMin,
    decimal CoutMax);

/// <summary>
/// Ligne « lot » du produit — enrichie livraison / péremption / état.
/// </summary>
public sealed class LotResume : ITraceable
{
    /// <inheritdoc />
    public CibleTrace CibleTrace => new(LotId, Guid.Empty, null, false, null, null);

    public int LotId { get; init; }
    public string CodeBarre { get; init; } = "";
    public string NumeroLot { get; init; } = "";
    public string Origine { get; init; } = "";
    public string Depot { get; init; } = "";
    public DateTime? Expiration { get; init; }
    public int? JoursAvantPeremption { get; init; }
    /// <summary>
    /// The lot counts as expired only when the day count is strictly negative; a null count (no
    /// expiry date) never counts as expired.
    /// </summary>
    public bool EstPerime { get => JoursAvantPeremption is { } j && j < 0; }
    /// <summary>
    /// The near-expiry window is 0 to 90 days inclusive and never overlaps EstPerime, so a lot
    /// expiring today counts as near expiry, not expired. When JoursAvantPeremption is null, both
    /// flags are false.
    /// </summary>
    public bool EstProchePeremption { get => JoursAvantPeremption is { } j && j is >= 0 and <= 90; }
    public DateTime DateEntree { get; init; }
    /// <summary>
    /// Unlike the string properties above, these two have no default value, so they stay null
    /// unless the initializer sets them.
    /// </summary>
    public string Fournisseur { get; init; }
    public string Piece { get; init; }
    public decimal Recu { get; init; }
    public decimal Vendu { get; init; }
    public decimal Retours { get; init; }
    public decimal Pertes { get; init; }
    public decimal Avoirs { get; init; }
    public decimal Stock { get; init; }
    public double Ecoulement { get; init; }
    public int AgeJours { get; init; }
    public DateTime? Epuise { get; init; }
    /// <summary>
    /// Nullable so that a lot with no estimate can be told apart from a lot that runs out at once.
    /// </summary>
    public int? JoursPourEcouler { get; init; }
    public decimal PrixVente { get; init; }
    public decimal CoutUnitaire { get; init; }
    /// <summary>
    /// Status checks run in a fixed order, so an empty lot (stock zero or below) reads "Épuisé"
    /// even when it is expired, and expiry outranks near-expiry. Example: Stock 0 with
    /// JoursAvantPeremption −5 gives "Épuisé"; Stock 3 with −5 gives "Périmé en stock".
    /// </summary>
    public string Etat => Stock <= 0m ? "Épuisé" : EstPerime ? "Périmé en stock" : EstProchePeremption ? "Péremption proche" : "En stock";
    public bool Cloturee { get; init; }
}
