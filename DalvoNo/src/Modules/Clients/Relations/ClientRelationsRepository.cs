/*
 * Reads and edits links between clients, stored as rows in "ClientRelations" that each hold two
 * client ids and a LienParente. A link counts in both directions, so every query matches either
 * column. GetFamilleAsync uses GetMembreIdsAsync's recursive walk to list all clients connected to
 * the client directly or through others. GetCandidatsAsync lists clients that could still be
 * linked, and AjouterAsync, SupprimerAsync and ChangerLienAsync change the rows. Each method opens
 * its own context from the factory and disposes it before returning.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Relations;

public class ClientRelationsRepository : Repository<ClientRelationSet>
{
    public ClientRelationsRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
    {
    }

    /// <summary>
    /// Ids des clients membres de la composante de relation du client consulté (lui inclus).
    /// Réutilise la table ClientRelations telle quelle. Les relations
    /// sont symétriques : n'importe quel sens de saisie en base.
    /// </summary>
    public async Task<List<int>> GetMembreIdsAsync(int clientId)
    {
        using DbContext context = _dbContextFactory.Invoke();
        // The recursive CTE starts from clientId and follows every row touching a reached node to
        // its other end. UNION discards nodes already found, so cycles end. For rows (1,2) and
        // (3,2), starting at 1 reaches 2 and then 3. The result always contains clientId itself,
        // and the column is aliased "Value" for SqlQueryRaw<int>.
        List<int> ids = await context.Database
            .SqlQueryRaw<int>("""

            WITH RECURSIVE reach(node) AS (
                    SELECT {0}::int
                UNION
                    SELECT CASE WHEN r."ClientSetId" = p.node
                                THEN r."ClientLieSetId"
                                ELSE r."ClientSetId" END
                    FROM reach p
                    JOIN "ClientRelations" r
                      ON r."ClientSetId" = p.node OR r."ClientLieSetId" = p.node
            )
            SELECT node AS "Value" FROM reach
            """, clientId)
            .ToListAsync();
        return ids;
    }

    /// <summary>Membres de la composante avec un marqueur consulté.</summary>
    public async Task<List<MembreFamilleEntity>> GetFamilleAsync(int clientId)
    {
        List<int> ids = await GetMembreIdsAsync(clientId);
        // A count of one or less means only the client itself was found, so there is no family and
        // the list is empty instead of holding a single member.
        if (ids.Count <= 1) return new List<MembreFamilleEntity>();

        using DbContext context = _dbContextFactory.Invoke();
        // ids.Contains becomes an IN filter, and the member whose id equals clientId is flagged as
        // the consulted client.
        return await context.Set<ClientSet>().AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .OrderBy(c => c.Nom).ThenBy(c => c.Prenom)
            .Select(c => new MembreFamilleEntity
            {
                Id = c.Id, Nom = c.Nom, Prenom = c.Prenom, NSS = c.NSS,
                Telephone = c.Telephone, Solde = c.Solde,
                EstLeClientConsulte = c.Id == clientId
            })
            .ToListAsync();
    }

    public async Task<List<RelationFamilialeEntity>> GetRelationsAsync(int clientId)
    {
        using DbContext context = _dbContextFactory.Invoke();
        // Only direct links are returned. EstSujet is true when the client sits in the first
        // column, and AutreClientId is always the opposite end.
        return await context.Set<ClientRelationSet>().AsNoTracking()
            .Where(r => r.ClientSetId == clientId || r.ClientLieSetId == clientId)
            .Select(r => new RelationFamilialeEntity
            {
                Id = r.Id,
                LienParente = r.LienParente,
                EstSujet = r.ClientSetId == clientId,
                SujetNom = r.ClientSet.Nom + " " + r.ClientSet.Prenom,
                LieNom = r.ClientLieSet.Nom + " " + r.ClientLieSet.Prenom,
                AutreClientId = r.ClientSetId == clientId ? r.ClientLieSetId : r.ClientSetId
            })
            .ToListAsync();
    }

    /// <summary>Clients de la base susceptibles d'être rattachés (hors employés et déjà reliés).</summary>
    public async Task<List<CandidatRelationEntity>> GetCandidatsAsync(int clientId)
    {
        using DbContext context = _dbContextFactory.Invoke();
        // These are the ids of directly linked partners. Clients reached only through others
        // remain candidates.
        var dejaRelies = await context.Set<ClientRelationSet>().AsNoTracking()
            .Where(r => r.ClientSetId == clientId || r.ClientLieSetId == clientId)
            .Select(r => r.ClientSetId == clientId ? r.ClientLieSetId : r.ClientSetId)
            .ToListAsync();
        // Adding clientId keeps the client from being offered as its own candidate.
        dejaRelies.Add(clientId);

        return await context.Set<ClientSet>().AsNoTracking()
            .Where(c => !(c is EmployeSet) && !dejaRelies.Contains(c.Id))
            .OrderBy(c => c.Nom).ThenBy(c => c.Prenom)
            .Select(c => new CandidatRelationEntity
            {
                Id = c.Id, Nom = c.Nom, Prenom = c.Prenom, NSS = c.NSS,
                DateNaissance = c.DateNaissance, Telephone = c.Telephone, Solde = c.Solde
            })
            .ToListAsync();
    }

    public async Task<ClientRelationSet> AjouterAsync(int clientId, int autreClientId, LienParente lien)
    {
        // Linking a client to itself is rejected before any database access.
        if (clientId == autreClientId) throw new InvalidOperationException("Un client ne peut pas être relié à lui-même.");
        using DbContext context = _dbContextFactory.Invoke();
        // Both column orders are checked because a link counts in either direction.
        bool existe = await context.Set<ClientRelationSet>().AsNoTracking().AnyAsync(r =>
            (r.ClientSetId == clientId && r.ClientLieSetId == autreClientId)
            || (r.ClientSetId == autreClientId && r.ClientLieSetId == clientId));
        if (existe) throw new InvalidOperationException("Une relation existe déjà entre ces deux clients.");
        var relation = new ClientRelationSet
        {
            ClientSetId = clientId, ClientLieSetId = autreClientId, LienParente = lien, DateCreation = DateTime.Now
        };
        context.Add(relation);
        await context.SaveChangesAsync();
        return relation;
    }

    public async Task SupprimerAsync(int relationId)
    {
        using DbContext context = _dbContextFactory.Invoke();
        // Deletes in the database without loading the entity. A missing id deletes nothing.
        await context.Set<ClientRelationSet>().Where(r => r.Id == relationId).ExecuteDeleteAsync();
    }

    public async Task ChangerLienAsync(int relationId, LienParente lien)
    {
        using DbContext context = _dbContextFactory.Invoke();
        // The enum is written as its integer value. If no row has that id, nothing changes.
        await context.Database.ExecuteSqlRawAsync(
            """UPDATE "ClientRelations" SET "LienParente" = {0} WHERE "Id" = {1}""", (int)lien, relationId);
    }
}
