/*
 * Enumerates the events a notification rule can react to: cash operations and closing, product and
 * stock movements, CHIFA invoices, cards and bordereaux, medical-control notices, and reports.
 */
namespace DalvoNo.Models;

/// <summary>
/// Event a notification rule reacts to.
/// </summary>
public enum TypeRegleNotification
{
    /// <summary>
    /// None is the first member, so it is the zero value and the default of an unset field.
    /// </summary>
    None,
    OperationCaisse,
    ClotureCaisse,
    MouvementProduit,
    MouvementProduitSuivi,
    MouvementEntree,
    StockSeuil,
    Rupture,
    MargeEntreeAnormale,
    ArticleSaisiManuellement,
    SortieSaisieManuelle,
    InstanceChifa,
    InstanceCreee,
    BordereauRegle,
    CarteChifaAssure,
    LectureCarteAssur,
    FactureChifaNonImportee,
    FacturesNonImportees,
    OrdonnanceNonImportee,
    AvisControleMedical,
    AvisControleMedicalEnRetard,
    AvisMedicalRepondu,
    Rapport,
    RapportPeriodique,
}
