using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Produits
{
    public partial class ProduitsRepository
    {
        /// <summary>
        /// Fusion locale de doublons dans un produit principal, en une transaction : les lots, lignes
        /// de commande, commandes clients, produits manquants et faits analytiques des copies passent
        /// au principal (mêmes tables que ReparationLotsPerdantsFusion), puis les copies sont
        /// désactivées (Actif = false), pas supprimées. Sur demande, les codes-barres des lots
        /// re-rattachés sont régénérés sous le préfixe du principal.
        /// </summary>
        public async Task<ProduitMergeLocalResult> MergeProduitsLocallyAsync(Guid winnerId, List<Guid> loserIds,
            bool regenererCodesBarres)
        {
            Guid[] perdants = loserIds.Where(id => id != winnerId).Distinct().ToArray();
            await using var context = _dbContextFactory();
            await using var transaction = await context.Database.BeginTransactionAsync();

            if (!await context.Set<ProduitSet>().AnyAsync(p => p.Id == winnerId && p.Actif && !p.IsDeleted))
                throw new InvalidOperationException("Le produit principal est introuvable ou inactif.");

            // Un lot d'une entrée clôturée peut être re-rattaché : ce n'est pas une saisie.
            await context.Database.ExecuteSqlRawAsync("SELECT set_config('dalvono.fusion', 'on', true)");

            var lotIds = regenererCodesBarres
                ? await context.Set<LigneEntreeSet>().Where(l => perdants.Contains(l.ProduitId)).Select(l => l.Id).ToListAsync()
                : new List<int>();

            int lots = await context.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""LigneEntrees"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = ANY({perdants})");
            int lignesCommande = await context.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""LignesCommande"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = ANY({perdants})");
            int commandesClient = await context.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""CommandesClients"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = ANY({perdants})");
            int produitsManquants = await context.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""ProduitsManquantsSets"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = ANY({perdants})");
            int faitsVentes = await context.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""FaitVentes"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = ANY({perdants})");
            int faitsAchats = await context.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""FaitAchats"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = ANY({perdants})");

            // Tables 1:1 (clé = ProduitId) : replier sur le principal s'il n'a pas encore sa ligne,
            // sinon écarter celle de la copie.
            foreach (var perdant in perdants)
            {
                await context.Database.ExecuteSqlInterpolatedAsync(
                    $@"DELETE FROM ""DimProduit"" WHERE ""ProduitId"" = {perdant}
                        AND EXISTS (SELECT 1 FROM ""DimProduit"" WHERE ""ProduitId"" = {winnerId})");
                await context.Database.ExecuteSqlInterpolatedAsync(
                    $@"UPDATE ""DimProduit"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = {perdant}");
                await context.Database.ExecuteSqlInterpolatedAsync(
                    $@"DELETE FROM ""ProduitStats"" WHERE ""ProduitId"" = {perdant}
                        AND EXISTS (SELECT 1 FROM ""ProduitStats"" WHERE ""ProduitId"" = {winnerId})");
                await context.Database.ExecuteSqlInterpolatedAsync(
                    $@"UPDATE ""ProduitStats"" SET ""ProduitId"" = {winnerId} WHERE ""ProduitId"" = {perdant}");
            }

            int copies = await context.Set<ProduitSet>()
                .Where(p => perdants.Contains(p.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Actif, false));

            int codesBarres = regenererCodesBarres
                ? await LigneEntreeRepository.RegenererCodesBarresLotsAsync(context, winnerId, lotIds)
                : 0;

            await transaction.CommitAsync();
            return new ProduitMergeLocalResult(copies, lots, lignesCommande, commandesClient, produitsManquants,
                faitsVentes, faitsAchats, codesBarres);
        }
    }
}
