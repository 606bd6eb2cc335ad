/*
 * Answers the "vente.detail" request. It checks whether the employee may see sales totals and
 * reads the sale id from the payload. It then loads the sale with its client, employee, lines and
 * each line's entry line and product in one no-tracking query. The runtime type of the sale picks
 * the channel; a Chifa sale also gets its insurance details and the missing products reported for
 * it. Drug interactions are detected on the same context. Everything goes into a VenteDetailDto,
 * whose totals are masked when the employee lacks permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Méthode <c>vente.detail</c> : charge la vente avec son client, son employé et ses lignes,
/// puis masque les champs de totaux pour les employés non autorisés par la matrice.
/// </summary>
public class VenteDetailHandler : IAgentHandler
{
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    public VenteDetailHandler(Func<DalvoNo.Models.AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "vente.detail";

    public async Task<object?> ExecuterAsync(DalvoNo.Portal.Contracts.Agent.AgentRequest requete, CancellationToken ct)
    {
        bool voitTotaux = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);
        DalvoNo.Portal.Contracts.Mobile.VenteDetailRequest req = JsonSerializer.Deserialize<DalvoNo.Portal.Contracts.Mobile.VenteDetailRequest>(requete.PayloadJson ?? "", DalvoNo.Portal.Contracts.WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour vente.detail.");

        using DalvoNo.Models.AppDbContext db = _dbFactory();
        // The include chain eagerly loads each line's entry line and that entry line's product in
        // the same query, so the line mapping and interaction detection work on a graph that is
        // already loaded.
        DalvoNo.Models.SortieVenteSetBase? vente = await db.Set<DalvoNo.Models.SortieVenteSetBase>()
            .AsNoTracking()
            .Include(x => x.ClientSet)
            .Include(x => x.EmployeSet)
            .Include(x => x.LigneSortieSets).ThenInclude(l => l.LigneEntreesSet).ThenInclude(le => le.Produit)
            .FirstOrDefaultAsync(x => x.Id == req.VenteId, ct);
        // An unknown id returns null instead of throwing.
        if (vente is null) return null;

        // Versement and the TPE amount are read from the Chifa subtype, then from the Libre
        // subtype, otherwise 0. For example, a SortieVenteLibreSet with Versement 500 fails the
        // Chifa cast and then yields 500 through the Libre cast.
        DalvoNo.Models.SortieVenteChifaSet? chifa = vente as DalvoNo.Models.SortieVenteChifaSet;
        decimal versement = chifa?.Versement ?? (vente as DalvoNo.Models.SortieVenteLibreSet)?.Versement ?? 0m;
        decimal montantTpe = chifa?.MontantTPE ?? (vente as DalvoNo.Models.SortieVenteLibreSet)?.MontantTPE ?? 0m;
        List<DalvoNo.Portal.Contracts.Mobile.VenteLigneDto> lignes = vente.LigneSortieSets
            .Select(JournauxVentes.VersLigneDto).ToList();
        // Detection receives the lines already loaded and the open context, so it must run while
        // the using-scoped context is still alive.
        IReadOnlyList<DalvoNo.Portal.Contracts.Mobile.InteractionVenteDto> interactions =
            await Services.InteractionsDciJournal.DetecterAsync(db, vente.Id, vente.LigneSortieSets, ct);

        // Insurance details exist only for Chifa sales; a free sale sends null.
        DalvoNo.Portal.Contracts.Mobile.VenteChifaInfoDto? chifaInfo = chifa is null ? null
            : new DalvoNo.Portal.Contracts.Mobile.VenteChifaInfoDto(
                chifa.NumeroFacture, chifa.TotalTrAssure, chifa.TotalOfficine, chifa.TotalNonRembourse,
                chifa.DateSignature, chifa.IsInstance, chifa.IsInstanceReglee, chifa.DatePrevueSignature,
                chifa.DateEcheance, chifa.MotifsInstance, chifa.IsDepannage, chifa.IsRejected,
                chifa.IsRejectionFixed, chifa.MotifRejet, chifa.IsManqueCachetMedecin,
                chifa.IsManqueCachetHopital, chifa.HasRature);

        // The list stays null, not empty, both for free sales and for Chifa sales with no reported
        // products.
        List<DalvoNo.Portal.Contracts.Mobile.ProduitManquantDto>? manquants = null;
        if (chifa is not null)
        {
            List<DalvoNo.Models.ProduitsManquantsSet> liste = await db.Set<DalvoNo.Models.ProduitsManquantsSet>()
                .AsNoTracking().Include(p => p.Produit)
                .Where(p => p.SortieVenteId == chifa.Id).ToListAsync(ct);
            if (liste.Count > 0)
            {
                // Missing products are ordered by report date, oldest first.
                manquants = liste.OrderBy(p => p.DateSignalement)
                    .Select(p => new DalvoNo.Portal.Contracts.Mobile.ProduitManquantDto(
                        p.Produit != null ? p.Produit.NomCommercial : "N/A",
                        p.Qte,
                        p.Commentaire,
                        p.DateSignalement,
                        p.Id,
                        p.EstCommande,
                        p.DateCommande)).ToList();
            }
        }

        // The channel comes from the same type test as chifa. Unlike the entry handler, a missing
        // client or employee gives null rather than a placeholder, and NSS is null when there is
        // no client.
        DalvoNo.Portal.Contracts.Mobile.VenteDetailDto dto = new(
            vente.Id,
            chifa is not null ? DalvoNo.Portal.Contracts.Mobile.CanalVente.Chifa : DalvoNo.Portal.Contracts.Mobile.CanalVente.Libre,
            vente.Date,
            vente.ClientSet is null ? null : (vente.ClientSet.Nom + " " + vente.ClientSet.Prenom).Trim(),
            vente.ClientSet?.NSS,
            vente.EmployeSet is null ? null : (vente.EmployeSet.Nom + " " + vente.EmployeSet.Prenom).Trim(),
            vente.TotalSortie,
            vente.TotalRemise,
            vente.TotalNet,
            versement,
            montantTpe,
            vente.Observation,
            chifaInfo,
            lignes,
            manquants,
            interactions);

        // Totals are always loaded and mapped; the permission computed first only decides whether
        // they are masked here.
        return voitTotaux ? dto : MasqueTotaux.SansTotaux(dto);
    }
}
