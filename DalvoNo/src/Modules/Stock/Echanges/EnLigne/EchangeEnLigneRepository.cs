using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Stock.LigneEntrees;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Stock.Echanges.EnLigne;

/// <summary>
/// Accès données du canal portail : détection des transferts (EF Core), décisions locales.
/// N'effectue PAS les appels HTTP — ceux-ci passent par le proxy PHP.
/// </summary>
public class EchangeEnLigneRepository : Repository<EchangeOutboxSet>
{
    /// <summary>Options JSON tolérantes pour le fil ECHANGE_V1 (enums statut sérialisés en texte).</summary>
    public static readonly JsonSerializerOptions JsonFil = CreerJsonFil();

    private static JsonSerializerOptions CreerJsonFil()
    {
        // Web defaults give camelCase, case-insensitive property names. The converter reads and
        // writes enum values as their names.
        JsonSerializerOptions o = new(JsonSerializerDefaults.Web);
        o.Converters.Add(new JsonStringEnumConverter());
        return o;
    }

    public EchangeEnLigneRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

    /// <summary>
    /// Charge une sortie (Echange=2 notifié) avec son fil ECHANGE_V1 pour l'émission
    /// POST /api/transferts. Lecture seule — l'écriture de statut passe par la sync.
    /// </summary>
    public async Task<EchangePushLocal> ConstruirePushAsync(int sortieId)
    {
        using DbContext context = _dbContextFactory();
        SortieEchangeEnvoyeSet sortie = await context.Set<SortieEchangeEnvoyeSet>().AsNoTracking()
            .Include(s => s.PharmaciePartenaireSet)
            .Include(s => s.LigneSortieSets)
                .ThenInclude(l => l.LigneEntreesSet)
                .ThenInclude(le => le.Produit)
            .FirstOrDefaultAsync(s => s.Id == sortieId)
            ?? throw new InvalidOperationException($"Échange envoyé n°{sortieId} introuvable.");

        // A partner with no portal id cannot be addressed. The push fails with
        // "partenaire_non_lie" before any line is built.
        Guid destinataire = sortie.PharmaciePartenaireSet?.PortalPharmacieId
            ?? throw new EchangeEnLigneException("partenaire_non_lie",
                "Ce partenaire n'est pas lié à une officine du portail — liez-le d'abord (Partenaires en ligne).");

        List<EchangeLigneTransfert> lignes = sortie.LigneSortieSets.Select(l => new EchangeLigneTransfert(
            l.LigneEntreesSet.ProduitId,
            l.LigneEntreesSet.Produit?.CodeBarre,
            l.LigneEntreesSet.Produit?.NomCommercial ?? "",
            l.LigneEntreesSet.Lot,
            l.LigneEntreesSet.Expiration,
            l.Qte,
            l.LigneEntreesSet.PrixHt,
            l.LigneEntreesSet.PrixAchatTtc,
            l.LigneEntreesSet.Ppa,
            l.LigneEntreesSet.Tva,
            l.LigneEntreesSet.Shp,
            l.PrixVente,
            l.ValeurBonus > 0 ? l.TypeBonus.ToString() : null,
            l.ValeurBonus,
            l.TotalVente)).ToList();

        // The lines' net totals are summed, then the sortie discount is subtracted. For example,
        // lines totalling 1000.005 with a discount of 50 give Math.Round(950.005, 2), which uses
        // banker's rounding and yields 950.00.
        decimal total = lignes.Sum(l => l.TotalNetLigne);
        return new EchangePushLocal(
            sortie.Id, destinataire,
            $"ECH-{sortie.Id}",
            sortie.Date,
            Math.Round(total - sortie.TotalRemise, 2), sortie.TotalRemise,
            lignes);
    }

    /// <summary>Lit le statut de transfert du portail d'une sortie (pour l'affichage UI).</summary>
    public async Task<(Guid? TransfertId, StatutTransfertPortail? Statut)> LireStatutTransfertAsync(int sortieId)
    {
        using DbContext context = _dbContextFactory();
        var sortie = await context.Set<SortieEchangeEnvoyeSet>().AsNoTracking()
            .Where(s => s.Id == sortieId)
            .Select(s => new { s.TransfertPortailId, s.TransfertPortailStatut })
            .FirstOrDefaultAsync();
        // A missing sortie yields (null, null), the same as a sortie never pushed.
        return (sortie?.TransfertPortailId, sortie?.TransfertPortailStatut);
    }

    /// <summary>Guid du transfert portail déjà appliqué à cette entrée, ou null (idempotence côté réception).</summary>
    public async Task<Guid?> LireTransfertEntreeAsync(int entreeId)
    {
        using DbContext context = _dbContextFactory();
        // Returns null both for an unknown entry and for an entry not created from a portal
        // transfer.
        return await context.Set<EntreesEchangeRecuSet>().AsNoTracking()
            .Where(e => e.Id == entreeId)
            .Select(e => e.TransfertPortailId)
            .FirstOrDefaultAsync();
    }

    /// <summary>Pose le statut du transfert portail sur la sortie locale.</summary>
    public async Task MarquerStatutSortieAsync(int sortieId, StatutTransfertPortail statut, Guid? transfertPortailId = null)
    {
        using DbContext context = _dbContextFactory();
        SortieEchangeEnvoyeSet sortie = await context.Set<SortieEchangeEnvoyeSet>()
            .FirstOrDefaultAsync(s => s.Id == sortieId)
            ?? throw new InvalidOperationException($"Échange envoyé n°{sortieId} introuvable.");
        sortie.TransfertPortailStatut = statut;
        // A null id leaves the existing transfer id untouched, so a status-only update never
        // clears it.
        if (transfertPortailId.HasValue)
            sortie.TransfertPortailId = transfertPortailId;
        await context.SaveChangesAsync();
    }

    /// <summary>Journalise une opération en attente de push (distant injoignable / 4xx irrésolvable).</summary>
    public async Task<EchangeOutboxSet> DeposerOperationAsync(TypeOperationEchange type,
        int? sortieId = null, Guid? transfertPortailId = null, string? motifRefus = null, int? employeSetId = null)
    {
        using DbContext context = _dbContextFactory();
        EchangeOutboxSet operation = new()
        {
            TypeOperation = type,
            SortieId = sortieId,
            TransfertPortailId = transfertPortailId,
            MotifRefus = motifRefus,
            EmployeSetId = employeSetId
        };
        await context.AddAsync(operation);
        await context.SaveChangesAsync();
        // The returned entity carries the key generated by the save.
        return operation;
    }

    /// <summary>
    /// Partenariats acceptés hébergés localement — base du « Lier ».
    /// Apparie sur (PortalPharmacieId sinon CodeSelvaZo, officine locale) : le côté hébergeant
    /// ne connaît pas toujours l'id portail du bénéficiaire (reverse-lookup CodeSelvaZo).
    /// </summary>
    public async Task<List<PartenariatPortailInfo>> GetPartenariatsPortailAsync()
    {
        using DbContext context = _dbContextFactory();
        List<PartenariatPortailSet> partenariats = await context.Set<PartenariatPortailSet>()
            .AsNoTracking()
            .Where(p => p.DemandeStatut == StatutPartenariatPortail.Accepte
                     && p.HebergePharmacieId == OfficineProfil.Id)
            .OrderBy(p => p.PartenaireNom)
            .ToListAsync();
        // Returns early so the catalogue queries below are skipped when nothing is accepted.
        if (partenariats.Count == 0)
            return new List<PartenariatPortailInfo>();
        List<string?> codesLocaux = await context.Set<PharmaciePartenaireSet>()
            .AsNoTracking()
            .Where(p => p.Actif && p.PortalPharmacieId == null && p.CodeSelvaZo != null)
            .Select(p => p.CodeSelvaZo)
            .ToListAsync();
        // The lookup compares case-insensitively. It holds codes of active local partners that are
        // not yet linked, plus this pharmacy's own code when it is non-empty.
        HashSet<string> codesPortail = new(
            codesLocaux.Where(c => !string.IsNullOrEmpty(c))!, StringComparer.OrdinalIgnoreCase);
        if (OfficineProfil.CodeSelvaZo is { Length: > 0 } monCode)
            codesPortail.Add(monCode);
        foreach (PartenariatPortailSet p in partenariats)
        {
            // A default (empty) partner Guid is never treated as already linked. Otherwise one
            // query runs per partnership.
            p.EstDejaLie = p.PartenairePharmacieId != default
                && await context.Set<PharmaciePartenaireSet>().AsNoTracking()
                    .AnyAsync(pp => pp.Actif && pp.PortalPharmacieId == p.PartenairePharmacieId);
            // Matching by code is offered only for partnerships that are not already linked, so
            // the two flags are mutually exclusive.
            p.EstApparie = !p.EstDejaLie
                && p.PartenaireCodeSelvaZo is { Length: > 0 } code
                && codesPortail.Contains(code);
        }
        return partenariats.Select(p => new PartenariatPortailInfo(p, null, null)).ToList();
    }

    /// <summary>Lie un partenaire local (par Id) au compte portail correspondant.</summary>
    public async Task LierPartenaireAsync(int partenaireId, Guid portalPharmacieId)
    {
        using DbContext context = _dbContextFactory();
        PharmaciePartenaireSet partenaire = await context.Set<PharmaciePartenaireSet>()
            .FirstOrDefaultAsync(p => p.Id == partenaireId)
            ?? throw new InvalidOperationException($"Partenaire n°{partenaireId} introuvable.");
        partenaire.PortalPharmacieId = portalPharmacieId;
        await context.SaveChangesAsync();
    }

    /// <summary>Crée une nouvelle fiche partenaire locale depuis un partenariat accepté, déjà liée.</summary>
    public async Task<PharmaciePartenaireSet> CreerEtLierPartenaireAsync(PartenariatPortailSet partenariat)
    {
        using DbContext context = _dbContextFactory();
        PharmaciePartenaireSet partenaire = new()
        {
            Nom = partenariat.PartenaireNom,
            Adresse = partenariat.PartenaireAdresse,
            Telephone1 = partenariat.PartenaireTelephone,
            PortalPharmacieId = partenariat.PartenairePharmacieId,
            Actif = true
        };
        await context.AddAsync(partenaire);
        await context.SaveChangesAsync();
        return partenaire;
    }

    /// <summary>
    /// Intègre un transfert portail entrant en Entrée Échange reçu en un commit atomique :
    /// produits résolus par Id, stock alimenté directement (EntreesEchangeRecuSet — non
    /// finalisé), code-barres posés, total recalculé.
    /// Idempotence : un transfert déjà intégré renvoie l'Id de son Entrée existante.
    /// </summary>
    /// <returns>Id de l'Entrée créée ou déjà intégrée. Exceptions : <see cref="EchangeEnLigneException"/>
    /// ("transfert_deja_traite", "produits_inconnus", "partenaire_non_lie").</returns>
    public async Task<int> IntegrerTransfertAsync(EchangeEntrantSet entrant, int? employeSetId)
    {
        using DbContext context = _dbContextFactory();

        // Idempotence check before any work: if an entry already carries this portal transfer id,
        // its id is returned and nothing is written, so a replayed transfer never adds stock
        // twice.
        int? existante = await context.Set<EntreesEchangeRecuSet>().AsNoTracking()
            .Where(e => e.TransfertPortailId == entrant.Id)
            .Select(e => (int?)e.Id)
            .FirstOrDefaultAsync();
        if (existante.HasValue)
            return existante.Value;

        // Sender matching uses PortalPharmacieId only and ignores Actif, so an inactive partner
        // still receives the transfer.
        PharmaciePartenaireSet? partenaire = await context.Set<PharmaciePartenaireSet>().AsNoTracking()
            .Where(p => p.PortalPharmacieId == entrant.ExpediteurPharmacieId)
            .FirstOrDefaultAsync();
        if (partenaire is null)
            throw new EchangeEnLigneException("partenaire_non_lie",
                $"« {entrant.ExpediteurNom} » n'est lié à aucune pharmacie partenaire locale — liez-la (ou « Créer et lier ») dans Partenaires en ligne, puis réessayez.");

        // A null LignesJson is read as an empty list. An empty list is reported under the
        // "transfert_deja_traite" code rather than as an error of its own.
        List<EchangeLigneTransfert> lignes = JsonSerializer.Deserialize<List<EchangeLigneTransfert>>(entrant.LignesJson ?? "[]", JsonFil)
            ?? new List<EchangeLigneTransfert>();
        if (lignes.Count == 0)
            throw new EchangeEnLigneException("transfert_deja_traite", "Transfert sans ligne — rien à intégrer.");

        // Résolution stricte par Id (contrat) — aucun matching par nom (clause critique).
        List<Guid> idsVoulus = lignes.Select(l => l.ProduitId).ToList();
        List<Guid> idsConnus = await context.Set<ProduitSet>().AsNoTracking()
            .Where(p => idsVoulus.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync();

        // Résolution secondaire par code-barres pour les Ids inconnus (divergence d'Id entre les deux
        // bases, fréquente). L'Id local est résolu mais PAS retraduit en push aval (réceptions
        // en chaîne : l'Id d'origine sert de clé à la sortie de rétrocession).
        Dictionary<Guid, Guid> parCodeBarre = new();
        // This fallback runs only for ids missing from the local catalogue and issues one query
        // per line. Lines with a blank barcode are skipped and end up in the unknown list below.
        foreach (EchangeLigneTransfert l in lignes.Where(l => !idsConnus.Contains(l.ProduitId)))
        {
            if (string.IsNullOrWhiteSpace(l.CodeBarreProduit))
                continue;
            Guid? idLocal = await context.Set<ProduitSet>().AsNoTracking()
                .Where(p => p.CodeBarre == l.CodeBarreProduit)
                .Select(p => (Guid?)p.Id)
                .FirstOrDefaultAsync();
            if (idLocal.HasValue)
                parCodeBarre[l.ProduitId] = idLocal.Value;
        }

        // Any line left unresolved rejects the whole transfer before the transaction starts, so a
        // partial receipt is never written. Names are deduplicated for the message.
        List<string> inconnus = lignes.Where(l => !idsConnus.Contains(l.ProduitId) && !parCodeBarre.ContainsKey(l.ProduitId))
            .Select(l => l.NomProduit).Distinct().ToList();
        if (inconnus.Count > 0)
            throw new EchangeEnLigneException("produits_inconnus",
                "Produits inconnus du catalogue local : " + string.Join(", ", inconnus) + ".");

        using var tx = await context.Database.BeginTransactionAsync();

        EntreesEchangeRecuSet entree = new()
        {
            PharmaciePartenaireId = partenaire.Id,
            DateEntree = entrant.DateDocument,
            DateSaisie = DateTime.Now,
            TransfertPortailId = entrant.Id,
            EmployeSetId = employeSetId,
            Observation = $"Échange en ligne — {entrant.ExpediteurNom} (réf. {entrant.Reference})"
        };

        foreach (EchangeLigneTransfert l in lignes)
        {
            entree.LigneEntrees.Add(new LigneEntreeSet
            {
                ProduitId = parCodeBarre.TryGetValue(l.ProduitId, out Guid resolu) ? resolu : l.ProduitId,
                Lot = l.NumLot ?? "",
                Expiration = l.DatePeremption,
                Qte = l.Qte,
                QteStock = l.Qte,                       // stock alimenté directement (non finalisé)
                DepotSetId = DepotsCache.PrincipalId,
                PrixHt = l.PrixHt,
                PrixAchatTtc = l.PrixAchatTtc,
                Ppa = l.Ppa,
                Tva = l.Tva,
                Shp = l.Shp,
                PrixVente = l.PrixVente,
                TypeBonus = Enum.TryParse(l.TypeBonus, out TypeBonus tb) ? tb : default,
                ValeurBonus = l.ValeurBonus
            });
        }
        entree.UpdateTotals(entree.LigneEntrees);

        await context.AddAsync(entree);
        try
        {
            // The unique index on TransfertPortailId is the final guard. If a concurrent run
            // inserted the same transfer after the check above, the save fails, the transaction is
            // rolled back and the winner's entry id is returned. This DbUpdateException branch
            // handles every update failure the same way, and FirstAsync throws if no winning row
            // exists.
            await context.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Course double catch-up .NET + proxy (anti-pattern) : exception aux
            // index uniques PG 23505 — rejeu perdant idempotent traité comme déjà fait.
            await tx.RollbackAsync();
            return await context.Set<EntreesEchangeRecuSet>()
                .Where(e => e.TransfertPortailId == entrant.Id)
                .Select(e => e.Id)
                .FirstAsync();
        }

        await tx.CommitAsync();
        // Barcodes are set only after the commit, in a separate repository and context. A failure
        // here leaves the stock entry committed and not rolled back.
        await new LigneEntreeRepository(_dbContextFactory).SetCodeBarresAsync(entree.LigneEntrees);
        return entree.Id;
    }

    /// <summary>
    /// Dernier motif d'échec (Erreur non vide) du catalogue push :
    /// transfert portail → motif. Fil lu : Erreur renseignée par le worker
    /// (rejets 4xx + saturation — les retryables actifs n'alimentent PAS le fil).
    /// </summary>
    public async Task<Dictionary<Guid, string>> GetDernieresErreursAsync()
    {
        using DbContext context = _dbContextFactory();
        // Only processed operations that carry both a transfer id and an error are kept. Ordering
        // by Id lets Last() pick the most recent error per transfer.
        List<(Guid? TransfertPortailId, string Erreur)> rejets = await context.Set<EchangeOutboxSet>()
            .AsNoTracking()
            .Where(o => o.TransfertPortailId != null && o.Erreur != null && o.TraiteLe != null)
            .OrderBy(o => o.Id)
            .Select(o => new ValueTuple<Guid?, string>(o.TransfertPortailId, o.Erreur!))
            .ToListAsync();
        return rejets.GroupBy(r => r.TransfertPortailId!.Value)
            .ToDictionary(g => g.Key, g => g.Last().Erreur);
    }

    /// <summary>Marque le statut d'un transfert entrant + entrée associée.</summary>
    public async Task MarquerEntrantAsync(Guid transfertId, StatutEchangeEntrant statut,
        int? entreeSetId = null, string? motifRefus = null)
    {
        using DbContext context = _dbContextFactory();
        EchangeEntrantSet? entrant = await context.Set<EchangeEntrantSet>()
            .FirstOrDefaultAsync(e => e.Id == transfertId);
        if (entrant is not null)
        {
            entrant.Statut = statut;
            entrant.StatutLocal = statut;
            // Null arguments keep the stored values, so later status changes do not erase the
            // linked entry or the reason.
            if (entreeSetId.HasValue) entrant.EntreeSetId = entreeSetId;
            if (motifRefus is not null) entrant.MotifRefus = motifRefus;
            await context.SaveChangesAsync();
        }
        else if (entreeSetId.HasValue || motifRefus is not null)
        {
            // Absent du registre (portail pré-EI) : ligne de statut suffisante pour la colonne
            // Échanges — jamais de mutation de stock hors ligne.
            await context.AddAsync(new EchangeEntrantSet
            {
                Id = transfertId,
                Statut = statut,
                StatutLocal = statut,
                EntreeSetId = entreeSetId,
                MotifRefus = motifRefus,
                EcheanceAck = DateTime.Now
            });
            await context.SaveChangesAsync();
        }
    }
}
