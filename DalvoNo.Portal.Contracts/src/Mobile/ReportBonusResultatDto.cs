namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Bilan d'une action batch sur les UG.
/// </summary>
public record ReportBonusResultatDto(
    int LignesModifiees,
    int LignesDejaRemisees,
    IReadOnlyList<string> Refus);
