/*
 * Carries box-sales statistics for one date range in a single immutable record, with overall
 * totals beside comparison totals, breakdowns by period, supplier, client, DCI and product, and a
 * list of supplier options.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Each breakdown list has its own separate count field, and both are set independently. Synthese
/// is the only optional parameter and is null when omitted, while NbProduitsRecherche can be null
/// but must still be passed.
/// </summary>
public record BoitesVenduesStatsDto(
    DateOnly Du,
    DateOnly Au,
    string Granularite,
    BoitesTotauxDto Totaux,
    BoitesTotauxDto TotauxComparaison,
    string LibelleComparaison,
    IReadOnlyList<BoitesPeriodeDto> ParPeriode,
    int NbPeriodesTotal,
    IReadOnlyList<BoitesFournisseurDto> ParFournisseur,
    int NbFournisseursTotal,
    IReadOnlyList<BoitesClientDto> ParClient,
    int NbClientsTotal,
    IReadOnlyList<BoitesDciDto> ParDci,
    int NbDcisTotal,
    IReadOnlyList<BoitesProduitDto> ParProduit,
    int NbProduitsTotal,
    int? NbProduitsRecherche,
    string Perimetre,
    IReadOnlyList<BoitesOptionFournisseurDto> Fournisseurs,
    bool Incomplet,
    SyntheseStatDto? Synthese = null);
