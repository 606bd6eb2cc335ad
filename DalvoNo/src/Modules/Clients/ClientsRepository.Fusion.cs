using Microsoft.EntityFrameworkCore;
using BrinoVan.DomainModels.Models;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Clients;

public partial class ClientsRepository
{
    /// <summary>
    /// Fusionne les clients <paramref name="copyIds"/> dans <paramref name="principalId"/>, en une
    /// seule transaction : ventes, opérations de caisse, factures, commandes, achats client, faits
    /// analytiques, notes et relations familiales passent au principal ; les traitements CNAS d'une
    /// DCI que le principal a déjà sont fondus dans les siens ; le solde initial des copies
    /// s'ajoute au sien ; les copies sont supprimées. Les notes vocales (base média) suivent après.
    /// </summary>
    public async Task<ClientMergeResult> MergeClientsAsync(int principalId, IReadOnlyCollection<int>? copyIds)
    {
        copyIds ??= [];
        copyIds = copyIds.Where(id => id != principalId).Distinct().ToArray();
        if (copyIds.Count == 0)
            throw new InvalidOperationException("Aucun client à fusionner.");

        await using var context = _dbContextFactory();
        await using var transaction = await context.Database.BeginTransactionAsync();
        // A merge, not an edit: the sales keep their cancelled till operations (fn_sortie_operations).
        await context.Database.ExecuteSqlRawAsync("SELECT set_config('dalvono.fusion', 'on', true)");

        var principal = await context.Set<ClientSet>().SingleOrDefaultAsync(c => c.Id == principalId)
            ?? throw new InvalidOperationException("Client principal introuvable.");
        var copies = await context.Set<ClientSet>().Where(c => copyIds.Contains(c.Id)).ToListAsync();
        if (copies.Count != copyIds.Count)
            throw new InvalidOperationException("Un client à fusionner est introuvable.");

        int ventes = 0, operations = 0, factures = 0, commandes = 0, achats = 0, faits = 0, traitements = 0;
        decimal soldeInitiale = 0m;
        foreach (var copyId in copyIds)
        {
            ventes += await context.Set<SortieVenteSetBase>().Where(s => s.ClientSetId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientSetId, principalId));
            operations += await context.Set<OperationCaisseSet>().Where(o => o.ClientSetId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientSetId, principalId));
            factures += await context.Set<FactureVenteSet>().Where(f => f.ClientSetId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientSetId, principalId));
            commandes += await context.Set<CommandeClientSet>().Where(c => c.ClientSetId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientSetId, principalId));
            achats += await context.Set<EntreesAchatClientSet>().Where(a => a.ClientSetId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientSetId, principalId));
            faits += await context.Set<FaitVentes>().Where(f => f.ClientId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientId, principalId));
            await context.Set<ClientNoteSet>().Where(n => n.ClientSetId == copyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ClientSetId, principalId));

            // Traitements : une DCI déjà suivie chez le principal garde sa ligne, celle de la copie
            // est fondue (supprimée) ; les autres lignes passent au principal.
            traitements += await context.Database.ExecuteSqlRawAsync(
                @"DELETE FROM ""ClientTraitementSets"" c WHERE c.""ClientSetId"" = {0}
                  AND EXISTS (SELECT 1 FROM ""ClientTraitementSets"" p
                              WHERE p.""ClientSetId"" = {1} AND p.""CodeDCI"" IS NOT DISTINCT FROM c.""CodeDCI"")",
                copyId, principalId);
            traitements += await context.Database.ExecuteSqlRawAsync(
                @"UPDATE ""ClientTraitementSets"" SET ""ClientSetId"" = {0} WHERE ""ClientSetId"" = {1}",
                principalId, copyId);

            // Relations : reportées sur le principal sauf un lien avec lui-même ou déjà présent ;
            // le reste part avec la copie (suppression en cascade).
            await context.Database.ExecuteSqlRawAsync(
                @"UPDATE ""ClientRelations"" r SET ""ClientSetId"" = {0}
                  WHERE r.""ClientSetId"" = {1} AND r.""ClientLieSetId"" <> {0}
                  AND NOT EXISTS (SELECT 1 FROM ""ClientRelations"" x WHERE x.""ClientSetId"" = {0} AND x.""ClientLieSetId"" = r.""ClientLieSetId"")",
                principalId, copyId);
            await context.Database.ExecuteSqlRawAsync(
                @"UPDATE ""ClientRelations"" r SET ""ClientLieSetId"" = {0}
                  WHERE r.""ClientLieSetId"" = {1} AND r.""ClientSetId"" <> {0}
                  AND NOT EXISTS (SELECT 1 FROM ""ClientRelations"" x WHERE x.""ClientSetId"" = r.""ClientSetId"" AND x.""ClientLieSetId"" = {0})",
                principalId, copyId);
        }

        foreach (var copy in copies)
            soldeInitiale += copy.SoldeInitiale;
        principal.SoldeInitiale += soldeInitiale;
        context.Set<ClientSet>().RemoveRange(copies);
        await context.SaveChangesAsync();
        await transaction.CommitAsync();

        await Notes.ClientNotesRepository.ReaiguillerNotesVocalesAsync(principalId, copyIds);

        return new ClientMergeResult(copies.Count, ventes, operations, factures, commandes, achats, faits, traitements, soldeInitiale);
    }
}
