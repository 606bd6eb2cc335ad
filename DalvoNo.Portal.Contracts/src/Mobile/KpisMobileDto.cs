namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Agregats de pilotage calcules sur une fenetre de ventes.
/// </summary>
public record KpisMobileDto(
    decimal CA,
    decimal Marge,
    decimal CoutAchat,
    decimal Unites,
    int NbVentes,
    int NbLignes,
    decimal TicketMoyen,
    double TauxMarge,
    decimal LignesParVente
);
