/*
 * Holds the agent handlers for stock inventories: the inventory list handler, of which only the
 * factory and method name sit here, and the handler that records a scanned lot's count. A count
 * request is deserialized, a negative quantity is refused, the Valider right on Inventaires is
 * checked, then the counting runs in a delegate given to the Idempotence service. Inside, the
 * depot is resolved, the inventory must still be open, the lot is found through its barcode, the
 * prior "already counted" state is read, and LignesInventaireRepository records the count. Each
 * helper opens its own short-lived AppDbContext.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Stock.Inventaires;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>
    /// <c>inventaires.list</c> — liste des inventaires ; les totaux sont masqués pour qui ne les voit pas.
    /// </summary>
    public partial class InventairesListHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> dbFactory;

        public InventairesListHandler(Func<AppDbContext> dbFactory)
        {
            this.dbFactory = dbFactory;
        }

        public string Methode => "inventaires.list";
    }

    /// <summary>
    /// Compte un lot scanné sur un inventaire ouvert depuis le mobile.
    /// </summary>
    public class InventaireComptageHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> dbFactory;
        private readonly Idempotence idempotence;

        public InventaireComptageHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
        {
            this.dbFactory = dbFactory;
            this.idempotence = idempotence;
        }

        public string Methode => "inventaire.validerComptage";

        public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            ValiderComptageRequest demande = JsonSerializer.Deserialize<ValiderComptageRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour inventaire.validerComptage.");
            // Zero is accepted as a count; only negative quantities are rejected, before any
            // database access.
            if (demande.QteCompte < 0m)
            {
                throw new ArgumentException("La quantité comptée ne peut pas être négative.");
            }

            // Poser un comptage réclame le droit Valider sur les inventaires.
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "Inventaires", "Valider", ct);

            // Visibility of totals is read once outside the delegate; without it the result goes
            // through MasqueTotaux.SansTotaux.
            bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(dbFactory, requete.EmployeId, ct);
            return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
                async () =>
                {
                    ComptageResultatDto resultat = await CompterAsync(demande, requete.EmployeId, ct);
                    return voitTotaux ? resultat : MasqueTotaux.SansTotaux(resultat);
                }, ct);
        }

        private async Task<ComptageResultatDto> CompterAsync(ValiderComptageRequest demande,
                                                             long? employeId, CancellationToken ct)
        {
            // A request without DepotId counts in DepotsCache.PrincipalId; the same depot is used
            // for the lot lookup, the prior-count check and the count itself.
            int depotId = demande.DepotId ?? DepotsCache.PrincipalId;
            using System.IDisposable ambiance = AmbianceEmploye.Definir((int?)employeId);
            // A missing inventory and a closed one both fail here with inventaire_cloture.
            if (!await EstOuvertAsync(demande.InventaireId, ct))
            {
                throw new ErreurMetierException("inventaire_cloture",
                    "Cet inventaire est clôturé — comptage impossible.");
            }

            LigneStockDto lot = await LireLotAsync(demande.LigneEntreeId, depotId, ct)
                ?? throw new ErreurMetierException("lot_absent_du_depot", "Ce lot est introuvable dans cette officine.");
            // Read before ValiderComptageLotAsync, so the flag reflects the state before this
            // count and lets the mobile warn about a recount.
            bool dejaCompte = await DejaCompteAsync(demande.InventaireId, lot.Id, depotId, ct);

            LignesInventaireRepository comptages = new LignesInventaireRepository(dbFactory);
            // The lot DTO found by barcode is passed as is; quantities before and after, the
            // difference and TotalDiff come back from the repository.
            ResultatComptageLot resultat = await comptages.ValiderComptageLotAsync(
                demande.InventaireId, depotId, lot, demande.QteCompte);
            return new ComptageResultatDto(
                lot.Id, lot.NomCommercial, lot.Lot, resultat.QteAvant, resultat.QteApres, resultat.QteDiff,
                resultat.TotalDiff, dejaCompte);
        }

        /// <summary>
        /// Inventaire existant et encore ouvert (sans date de clôture).
        /// </summary>
        private async Task<bool> EstOuvertAsync(int inventaireId, CancellationToken ct)
        {
            using AppDbContext db = dbFactory();
            // Open means a DateCloture of null.
            return await db.Set<InventairesSet>().AsNoTracking()
                .AnyAsync(i => i.Id == inventaireId && i.DateCloture == null, ct);
        }

        /// <summary>
        /// Le lot est déjà marqué inventorié dans ce dépôt, d'où l'avertissement renvoyé au mobile.
        /// </summary>
        private async Task<bool> DejaCompteAsync(int inventaireId, int ligneEntreeId, int depotId, CancellationToken ct)
        {
            using AppDbContext db = dbFactory();
            // True when any stock row for this lot in this depot carries IsInventoried.
            return await db.Set<StockSet>().AsNoTracking()
                .AnyAsync(s => s.LigneEntreeSetId == ligneEntreeId
                               && s.DepotSetId == depotId && s.IsInventoried, ct);
        }

        private async Task<LigneStockDto?> LireLotAsync(int ligneEntreeId, int depotId, CancellationToken ct)
        {
            using AppDbContext db = dbFactory();
            // The entry line's barcode is the only key the stock lookups accept; an unknown id or
            // empty barcode leads to null and then lot_absent_du_depot.
            string? codeBarre = await db.Set<LigneEntreeSet>().AsNoTracking()
                .Where((l) => l.Id == ligneEntreeId).Select((l) => l.CodeBarre).FirstOrDefaultAsync(ct);
            if (string.IsNullOrEmpty(codeBarre))
            {
                return null; // lot sans code-barres : introuvable depuis le mobile
            }

            StockRepository referentielLots = new StockRepository(dbFactory);
            LigneStockDto? ligne = (await referentielLots.GetLigneEntreeDtoByCodeBarreAsync(codeBarre, depotId))
                .FirstOrDefault((l) => l.Id == ligneEntreeId);
            if (ligne is not null)
            {
                return ligne;
            }

            // Hors référentiel de stock : repli sur les lignes d'entrée.
            LigneEntreeRepository ledger = new LigneEntreeRepository(dbFactory);
            // The fallback applies the same barcode, depot and id filters, and yields null when
            // neither source has the line.
            return (await ledger.GetLigneEntreeDtoByCodeBarreAsync(codeBarre, depotId))
                .FirstOrDefault((l) => l.Id == ligneEntreeId);
        }
    }
}
