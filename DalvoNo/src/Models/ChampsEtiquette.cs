namespace DalvoNo.Models;

/// <summary>
/// Optional fields printed on a lot label (combinable).
/// </summary>
[Flags]
public enum ChampsEtiquette
{
    Aucun = 0,
    NomSurUneLigne = 1,
    NumeroLot = 2,
    PeremptionComplete = 4,
    RangLot = 8,
    TypePiece = 16,
    NumeroPiece = 32,
    DatePiece = 64,
    Fournisseur = 128,
    Employe = 256,
}
