using System;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    // Candidate per ligne : a specific lot assigned to a product.
    internal sealed record CandidatLot(
        Guid ProduitId,
        decimal Qte,
        LigneEntreeSet Lot,
        decimal Marge,
        decimal MajSub,
        decimal MajLocal,
        bool IsInfTR,
        bool IsRembourse,
        decimal MontantPS);
}
