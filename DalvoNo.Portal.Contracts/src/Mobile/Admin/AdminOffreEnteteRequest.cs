/*
 * Immutable positional record carrying an offer's header fields, compared by value like any C#
 * record.
 */
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Portal.Contracts.Mobile.Admin
{
    /// <summary>
    /// Nullable members may be left null, but Titre, both dates, both flags and Nature must be
    /// supplied.
    /// </summary>
    public record AdminOffreEnteteRequest(
        string Titre,
        DateOnly DateDebut,
        DateOnly DateFin,
        string? Wilayas,
        int? DelaiLivraisonJours,
        AdminConditionsPaiementOffre? ConditionsPaiement,
        decimal? EscompteComptantPct,
        decimal? MontantMinimumCommande,
        bool EstVitrine,
        bool SansVenteConcomitante,
        string? DeclarationSignataire,
        AdminNatureOffre Nature,
        decimal? RemisePanierPct,
        string? Observation
    );
}
