/*
 * Immutable positional record bundling a product's stock and monthly rotation figures, three
 * equivalent counts, and read-only lists of EquivalentDto and GrandConsommateurDto entries.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile
{
    public record ProduitSurvolDto(Guid ProduitId,
        string NomProduit,
        string DciLabel,
        string EquivalentsKind,
        string PrincepsLabel,
        decimal QteStockDci,
        decimal RotationDciMensuelle,
        int NbEquivalents,
        int NbEquivalentsEnStock,
        int NbEquivalentsMasques,
        IReadOnlyList<EquivalentDto> Equivalents,
        IReadOnlyList<GrandConsommateurDto> GrandsConsommateurs);
}
