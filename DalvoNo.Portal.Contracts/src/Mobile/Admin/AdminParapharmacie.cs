/*
 * Data records for an admin view of parapharmacy products: overall counts, one row per product,
 * and a list result that combines a total, those counts and a page of rows.
 */
using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile.Admin
{
    public record AdminParapharmacieStatsDto(
        int Total, int Actifs, int Supprimes, int AVerifier, int SansPrix, int SansCodeBarre, int SansFormule, int Modifies7Jours);

    public record AdminParapharmacieLigneDto(
        Guid Id, string NomCommercial, string? Categorie, string? Fabricant, decimal? PrixReference,
        bool AVerifier, bool Supprime, string? CodeBarre, string? Forme, int? NbSubstances,
        DateTime? ModifieLeUtc, bool APhoto);

    public record AdminParapharmacieListeDto(int Total, AdminParapharmacieStatsDto Stats, AdminPage<AdminParapharmacieLigneDto> Page);
}
