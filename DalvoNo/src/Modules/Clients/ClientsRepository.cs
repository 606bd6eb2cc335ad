/*
 * Reads and writes client records. It covers a keyset-paged client list, cached lookup lists for
 * foreign-key pickers, a code-to-label lookup, the beneficiaries of one NSS, duplicate-merge
 * candidates, and an upsert from Chifa card data. Each query opens its own context from the
 * factory and disposes it before returning, so no context outlives a call. The two lookup lists
 * live in static fields shared by every instance: they load on first read and are cleared by
 * Dispose or reset through their setters. UpdateClientFromChifa sanitises the card fields, matches
 * on NSS and rank, then updates or inserts, replaces treatments and recurses into dependents.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Pagination;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Core;

namespace DalvoNo.Modules.Clients;

public partial class ClientsRepository(Func<DbContext> dbContextFactory) : Repository<ClientSet>(dbContextFactory), IDisposable
{
    // Tri keyset : nom, prénom, puis id pour départager.
    private static readonly KeysetPaginationDefinition<ClientSet> _clientSort =
        new KeysetPaginationDefinition<ClientSet>()
            .Ascending(x => x.Nom)
            .Ascending(x => x.Prenom)
            .Ascending(x => x.Id);

    /// <summary>
    /// Page de la liste clients, paginée par curseur keyset.
    /// </summary>
    public async Task<PagedResult<ClientSet>> GetClientsAsync(PagedRequest<ClientSet> request)
    {
        using var context = _dbContextFactory();
        return await context.Set<ClientSet>()
            .AsNoTracking()
            .ToPageAsync(_clientSort, request);
    }

    /// <summary>
    /// Static, so the cache is shared by all repository instances; null means not yet loaded, and
    /// clearing it on any instance forces the next read everywhere to query again.
    /// </summary>
    private static IEnumerable<ForeignKeyEntity>? clients;
    public IEnumerable<ForeignKeyEntity> Clients
    {
        get
        {
            if (clients == null)
            {
                using var context = _dbContextFactory();
                // ToList materialises inside the using block, because deferred enumeration after
                // the context is disposed would fail. Labels read "Nom, Prenom", e.g. Nom "A" and
                // Prenom "B" give "A, B".
                clients = context
                    .Set<ClientSet>()
                    .AsNoTracking()
                    .Select(p => new ForeignKeyEntity()
                    {
                        Id = p.Id,
                        Value = string.Format("{0}, {1}", p.Nom, p.Prenom)
                    })
                    .ToList();
            }

            return clients;
        }
        // Assigning null forces a reload on the next read; assigning a list replaces the shared
        // cache for every instance.
        set
        {
            clients = value;
        }
    }

    private static IEnumerable<ForeignKeyEntity>? clientsAyantsDroits;

    public IEnumerable<ForeignKeyEntity> ClientsAyantDroits
    {
        get
        {
            if (clientsAyantsDroits == null)
            {
                using var context = _dbContextFactory();
                // Only clients with an NSS appear, labelled "NSS : [Rang] - Nom, Prenom", so
                // members of one family sort and show together by number.
                clientsAyantsDroits = context
                    .Set<ClientSet>()
                    .Where(c => c.NSS != null)
                    .AsNoTracking()
                    .Select(p => new ForeignKeyEntity()
                    {
                        Id = p.Id,
                        Value = string.Format("{0} : [{1}] - {2}, {3}", new object[] { p.NSS, p.Rang, p.Nom, p.Prenom })
                    })
                    .ToList();
            }

            return clientsAyantsDroits;
        }
        set
        {
            clientsAyantsDroits = value;
        }
    }

    /// <summary>
    /// DCI : code → libellé. Ne charge que les codes demandés (non vides,
    /// sans doublon) ; renvoie un dictionnaire vide s'il n'y en a aucun.
    /// </summary>
    public async Task<Dictionary<string, string>> GetDciNomsAsync(IEnumerable<string> codes)
    {
        // Null input leaves wanted null, and blank or whitespace codes are dropped before
        // Distinct, e.g. ["A1", "", "A1", " "] becomes ["A1"]; the early return skips the database
        // entirely.
        var wanted = codes?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        if (wanted is null || wanted.Count == 0)
            return new();

        using var context = _dbContextFactory();
        // Requested codes with no DCI row are simply absent from the result; two rows sharing one
        // code would make ToDictionaryAsync throw on the duplicate key.
        return await context.Set<DCI>()
            .AsNoTracking()
            .Where(d => wanted.Contains(d.Code))
            .Select(d => new { d.Code, d.Nom })
            .ToDictionaryAsync(d => d.Code, d => d.Nom);
    }

    /// <summary>
    /// Tous les bénéficiaires d'un NSS, assuré (rang 00) en tête puis ayants
    /// droit. `clientConsulteId` — id du client en cours de consultation,
    /// source du flag `EstLeClientConsulte`.
    /// </summary>
    public async Task<List<AyantDroitEntity>> GetAyantsDroitsAsync(string nss, int clientConsulteId)
    {
        // A blank NSS returns an empty list without a query, which also avoids matching every
        // client whose NSS is empty.
        if (string.IsNullOrWhiteSpace(nss))
            return new();

        using var context = _dbContextFactory();
        // Sorting happens in memory after ToListAsync because int.TryParse cannot be translated to
        // SQL.
        var liste = await context
            .Set<ClientSet>()
            .AsNoTracking()
            .Where(c => c.NSS == nss)
            .Select(c => new AyantDroitEntity
            {
                Id = c.Id,
                Rang = c.Rang,
                NomPrenom = c.Nom + " " + c.Prenom.Trim(),
                DateNaissance = c.DateNaissance,
                Telephone = c.Telephone,
                Solde = c.Solde,
                IsAssure = c.Rang == "00",
                // Comparaison sur l'id, pas sur l'objet : l'objet client du
                // ViewModel n'est pas toujours la même instance que celle
                // chargée ici.
                EstLeClientConsulte = c.Id == clientConsulteId
            })
            .ToListAsync();

        // Assuré d'abord, puis les ayants droit par rang numérique croissant
        // (02, 07, 10...), ce que le tri lexical ne garantit pas.
        return liste
            .OrderByDescending(a => a.IsAssure)
            .ThenBy(a => int.TryParse(a.Rang, out var r) ? r : int.MaxValue)
            .ThenBy(a => a.NomPrenom)
            .ToList();
    }

    #region Methods

    /// <summary>
    /// Retire les caractères de contrôle des champs lus sur la carte Chifa,
    /// sauf \r \n \t, puis supprime les espaces en début et fin.
    /// </summary>
    private static string? SanitizeChifa(string? s)
    {
        // Null and empty strings come back unchanged, so nullable fields stay null.
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (!char.IsControl(c) || c == '\r' || c == '\n' || c == '\t')
                sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Replaces a client's whole treatment list: stamps the client id and sanitises each entry,
    /// then deletes old rows and inserts the new set.
    /// </summary>
    private async Task UpdateTraitements(int clientId, List<ClientTraitementSet> traitements)
    {
        using var context = _dbContextFactory();
        for (var i = 0; i < traitements.Count; i++)
        {
            traitements[i].ClientSetId = clientId;
            traitements[i].CodeDCI = SanitizeChifa(traitements[i].CodeDCI)!;
            traitements[i].Qte = SanitizeChifa(traitements[i].Qte)!;
            traitements[i].Duree = SanitizeChifa(traitements[i].Duree);
        }

        //UNIQUE BY CODEDCI NON EMPTY
        var uniqueTraitements =
            (from t in traitements.Where(t => !string.IsNullOrEmpty(t.CodeDCI)).GroupBy(t => t.CodeDCI)
             select t.Last()).ToList();

        //UPDATE DELETE OLD
        var transaction = await context.Database.BeginTransactionAsync();
        // ExecuteDeleteAsync runs at once in the database inside the transaction, not via
        // SaveChanges, so the delete and the insert commit together.
        await context.Set<ClientTraitementSet>().Where(c => c.ClientSetId == clientId).ExecuteDeleteAsync();
        await context.Set<ClientTraitementSet>().AddRangeAsync(uniqueTraitements);
        await context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    public async Task UpdateClientFromChifa(ClientFromChifa clientFromChifa)
    {
        // Stays 0 if AddAsync returns null for a new client.
        var clientId = 0;

        // Sanitising before the lookup makes the NSS and Rang match use trimmed values.
        clientFromChifa.Nom = SanitizeChifa(clientFromChifa.Nom)!;
        clientFromChifa.Prenom = SanitizeChifa(clientFromChifa.Prenom)!;
        clientFromChifa.Adresse = SanitizeChifa(clientFromChifa.Adresse)!;
        clientFromChifa.Centre = SanitizeChifa(clientFromChifa.Centre)!;
        clientFromChifa.NSS = SanitizeChifa(clientFromChifa.NSS)!;
        clientFromChifa.Rang = SanitizeChifa(clientFromChifa.Rang)!;
        clientFromChifa.DateNaissance = SanitizeChifa(clientFromChifa.DateNaissance)!;
        clientFromChifa.DateFinDroits = SanitizeChifa(clientFromChifa.DateFinDroits);
        var clientExisting = await GetFirstOrDefaultAsync(c => c.NSS == clientFromChifa.NSS
            && c.Rang == clientFromChifa.Rang);
        if (clientExisting != null)
        {
            clientExisting.TP = clientFromChifa.Taux;
            clientExisting.Adresse = clientFromChifa.Adresse;
            clientExisting.CentrePayeur = clientFromChifa.Centre;
            clientExisting.IsTiersPayant = clientFromChifa.IsTiersPayant;

            // The end-of-rights date only moves forward. A later parsed date replaces an earlier
            // one, while an earlier or unparsable date leaves it unchanged. A null stored value is
            // never filled here because the lifted comparison is false when either side is null.
            DateTime? finDroits = DateTime.TryParse(clientFromChifa.DateFinDroits, out var dateFinDroits) ? dateFinDroits : null;
            if (clientExisting.FinDroits < finDroits)
            {
                clientExisting.FinDroits = finDroits;
            }

            // Null stays null and true stays true; false becomes true only when the card type is
            // "1".
            if (clientExisting.IsCarteChifaIndividuelle != null)
            {
                if (clientExisting.IsCarteChifaIndividuelle.Value == false)
                    clientExisting.IsCarteChifaIndividuelle = clientFromChifa.TypeCarte == "1";
            }

            await UpdateAsync(clientExisting);
            clientId = clientExisting.Id;
        }
        else
        {
            var clientSet = new ClientSet()
            {
                NSS = clientFromChifa.NSS,
                Rang = clientFromChifa.Rang,
                Nom = clientFromChifa.Nom,
                Prenom = clientFromChifa.Prenom,
                DateNaissance = clientFromChifa.DateNaissance,
                Adresse = clientFromChifa.Adresse
            };

            // An unparsable date leaves FinDroits null, and only card type "1" marks the card as
            // individual.
            clientSet.FinDroits = DateTime.TryParse(clientFromChifa.DateFinDroits, out var dateFinDroits) ? dateFinDroits : null;
            clientSet.TP = clientFromChifa.Taux;
            clientSet.IsCarteChifaIndividuelle = clientFromChifa.TypeCarte == "1";
            clientSet.CentrePayeur = clientFromChifa.Centre;
            clientSet.IsTiersPayant = clientFromChifa.IsTiersPayant;

            var clientCreated = await AddAsync(clientSet);
            if (clientCreated != null)
                clientId = clientCreated.Id;
        }

        // Existing treatments are replaced only when the card carries at least one; a null or
        // empty list leaves them untouched.
        if (clientFromChifa.Traitements != null && clientFromChifa.Traitements.Count() > 0)
            await UpdateTraitements(clientId, clientFromChifa.Traitements.ToList());

        if (clientFromChifa.AyantsDroits != null)
        {
            // Each dependent goes through this same method, so its own treatments and dependents
            // are handled too; dependents without a rank are skipped, since rank is half of the
            // match key.
            foreach (var clientFromDependents in clientFromChifa.AyantsDroits)
            {
                if (string.IsNullOrEmpty(clientFromDependents.Rang))
                    continue;

                await UpdateClientFromChifa(clientFromDependents);
            }
        }
    }

    /// <summary>
    /// Clients (hors employés) proposés à la fusion de doublons, triés par
    /// nom puis prénom, avec les seuls champs utiles à la comparaison.
    /// </summary>
    public async Task<List<ClientSet>> GetMergeCandidatesAsync()
    {
        using var context = _dbContextFactory();
        // Employees, a derived type, are excluded. The projection builds detached partial
        // ClientSet objects in which only the listed fields are set and the rest keep their
        // defaults.
        return await context.Set<ClientSet>()
            .AsNoTracking()
            .Where(c => !(c is EmployeSet))
            .OrderBy(c => c.Nom)
            .ThenBy(c => c.Prenom)
            .Select(c => new ClientSet
            {
                Id = c.Id,
                Nom = c.Nom,
                Prenom = c.Prenom,
                NSS = c.NSS,
                Solde = c.Solde,
                DateNaissance = c.DateNaissance
            })
            .ToListAsync();
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Clears the static caches for every instance; no context needs disposing because each
        // method disposes its own.
        clientsAyantsDroits = null;
        clients = null;

        GC.SuppressFinalize(this);
    }

    #endregion
}
