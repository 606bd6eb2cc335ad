namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Bordereau CHIFA (AD_bordeauxE) : regroupe les factures envoyées vers CHIFA pour un virement.
/// </summary>
public record ChifaBordereauJournalDto(
    long IdBord,
    string NumBord,
    string CodeCentre,
    string Etat,
    decimal MontVir,
    bool Duplicata,
    int NbFactures,
    int NbFacturesCm,
    DateTime? DateOuverture = null,
    DateTime? DateCloture = null);
