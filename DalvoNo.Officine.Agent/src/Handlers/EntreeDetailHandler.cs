/*
 * Answers the "entree.detail" request. It checks whether the employee may see entry totals, reads
 * the entry id from the JSON payload and loads the supplier entry through the stock repository. It
 * then maps the header and its lines into an EntreeDetailDto, with the line mapping done by
 * JournauxEntrees, and adds the entry's closure date. An unknown id yields null, and totals are
 * masked at the end when permission is lacking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary><c>entree.detail</c> : délègue la récupération à
/// <c>EntreeFournisseurRepository.GetEFJournalEntryDisplayedEntityByIdAsync</c>, masque les totaux.</summary>
public class EntreeDetailHandler : IAgentHandler
{
    /// <summary>
    /// Each consumer gets a lambda that calls this factory, so the repository and the closure
    /// lookup each obtain their own context instead of sharing one.
    /// </summary>
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    public EntreeDetailHandler(Func<DalvoNo.Models.AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "entree.detail";

    public async Task<object?> ExecuterAsync(DalvoNo.Portal.Contracts.Agent.AgentRequest requete, CancellationToken ct)
    {
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // A null payload becomes an empty string, which System.Text.Json rejects with a
        // JsonException; the ArgumentException covers a payload that is the literal JSON null.
        DalvoNo.Portal.Contracts.Mobile.EntreeDetailRequest req = JsonSerializer.Deserialize<DalvoNo.Portal.Contracts.Mobile.EntreeDetailRequest>(requete.PayloadJson ?? "", DalvoNo.Portal.Contracts.WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour entree.detail.");

        var repo = new DalvoNo.Modules.Stock.EntreesFournisseurs.EntreeFournisseurRepository(() => _dbFactory());
        DalvoNo.Models.EntreeFournisseurSet? e = await repo.GetEFJournalEntryDisplayedEntityByIdAsync(req.EntreeId);
        // An unknown id returns null instead of throwing.
        if (e is null) return null;

        // A null line collection is treated as empty, so an entry without lines yields an empty
        // list.
        List<DalvoNo.Portal.Contracts.Mobile.EntreeLigneDto> lignes =
            (e.LigneEntrees ?? Enumerable.Empty<DalvoNo.Models.LigneEntreeSet>())
                .Select(JournauxEntrees.VersLigneDto).ToList();
        // A missing supplier shows "N/A" and a missing employee shows "Admin". The name is
        // trimmed, so Nom "Benali" with an empty Prenom gives "Benali" without a trailing space.
        DalvoNo.Portal.Contracts.Mobile.EntreeDetailDto dto = new(
            e.Id,
            e.DateEntree,
            e.TypeEntree.ToString(),
            e.Numero,
            e.Fournisseur != null ? e.Fournisseur.Nom : "N/A",
            e.EmployeSet != null ? (e.EmployeSet.Nom + " " + e.EmployeSet.Prenom).Trim() : "Admin",
            e.TotalHt, e.TotalTva, e.TotalTtc, e.TotalRemise, e.TotalNet, e.TotalNetFacture,
            e.Echeance,
            e.Observation,
            lignes,
            await DalvoNo.Modules.Stock.Cloture.ClotureEntrees.DateClotureAsync(() => _dbFactory(), e.Id, ct));

        // Totals are always loaded and mapped; the permission computed first only decides whether
        // they are masked here.
        return voitTotaux ? dto : MasqueTotaux.SansTotaux(dto);
    }
}

internal static class JournauxEntrees
{
    /// <summary>
    /// The expiration keeps only its date part, and null stays null. A line without a product gets
    /// "N/A" as its name.
    /// </summary>
    public static DalvoNo.Portal.Contracts.Mobile.EntreeLigneDto VersLigneDto(DalvoNo.Models.LigneEntreeSet le) => new(
        le.Id,
        le.Produit != null ? le.Produit.NomCommercial : "N/A",
        le.CodeBarre,
        le.Lot,
        le.Expiration.HasValue ? DateOnly.FromDateTime(le.Expiration.Value) : null,
        le.Qte,
        le.PrixAchatTtc,
        le.Ppa,
        le.PrixVente,
        le.Remise,
        le.Net,
        le.Reclamation,
        le.IsReclamationRegle);
}
