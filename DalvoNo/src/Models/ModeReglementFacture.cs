namespace DalvoNo.Models;

/// <summary>
/// How a sales invoice is settled (stored by name).
/// </summary>
public enum ModeReglementFacture
{
    Especes,
    Cheque,
    Virement,
}
