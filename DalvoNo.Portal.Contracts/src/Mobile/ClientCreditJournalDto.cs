namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Une ligne du registre credit : solde client et solde carte.
/// </summary>
public record ClientCreditJournalDto(
    int Id,
    string Client,
    string Nss,
    string Rang,
    string Telephone,
    decimal SoldeClient,
    decimal SoldeCarte,
    bool AMouvements);
