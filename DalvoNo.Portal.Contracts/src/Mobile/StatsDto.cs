namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Comparaison CA d'un mois donné sur plusieurs années consécutives.
/// </summary>
public record StatsComparaisonMoisDto(
    int Mois,
    string NomMois,
    int NbAnnees,
    int ProfondeurMax,
    ComparaisonMoisSerieDto Serie,
    IReadOnlyList<ComparaisonMoisAnneeDto> Annees,
    SyntheseStatDto? Synthese = null,
    IReadOnlyList<ComparaisonFournisseurDto>? Fournisseurs = null,
    InstancesEnAttenteStatDto? InstancesEnAttente = null,
    UgVenduesStatDto? UgVendues = null);

/// <summary>CA d'un fournisseur sur plusieurs années consécutives.</summary>
public record ComparaisonFournisseurDto(
    string Fournisseur,
    IReadOnlyList<decimal> CaParAnnee,
    double? Evolution);

/// <summary>Série de synthèse : évolution agrégée sur H(mois).</summary>
public record ComparaisonMoisSerieDto(
    string Periode,
    int NbAnnees,
    decimal CaPremier,
    decimal CaDernier,
    double? EvolutionGlobaleCa,
    double? CroissanceAnnuelleMoyenne);

/// <summary>Période de statistiques, bornes optionnelles.</summary>
public record StatsPeriodeRequest(
    DateOnly? Du = null,
    DateOnly? Au = null);

/// <summary>Demande de statistiques de bénéfice, année optionnelle.</summary>
public record BeneficeStatsRequest(int? Annee = null);

/// <summary>Produit classé par CA sur la période.</summary>
public record ProduitCaStatDto(
    int Rang,
    string Produit,
    decimal CA,
    decimal Qte);
