namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Une ligne de stock en mode « sélection ».
/// L'id est celui d'une <c>tb_DLigneEntree</c> locale : l'agent s'en sert
/// pour choisir le lot à sortir, puis renvoie cet id au vrai contrôleur de
/// vente (<c>selectedRowId</c>).
/// </summary>
/// <param name="DejaInventorie">
/// Le lot a déjà reçu un comptage TIA — d'une session antérieure ou d'une
/// autre saisie. La vente ne l'ignore pas : elle rend le choix visible.
/// </param>
public record LigneStockMobileDto(
    int LigneEntreeId,
    string CodeBarre,
    string NomCommercial,
    string? Lot,
    DateTime? Expiration,
    decimal Qte,
    decimal PrixVente,
    decimal PrixAchat,
    decimal PrixVrac,
    string? CodeCNAS,
    bool IsVrac,
    int NbrUnitesParConditionnement,
    bool EstPsychotrope,
    bool IsPerime,
    bool IsProchePeremption,
    int? JoursAvantPeremption,
    int DepotSetId,
    bool DejaInventorie = false);
