/*
 * Loads one stock entry and everything its detail sheet displays, using read-only queries, and
 * assembles a FicheEntree from them. ChargerAsync opens one context from the factory and reads the
 * base entry. It classifies the entry with NatureDe, then reads the counterparty data that matches
 * the concrete subtype. It loads the lines through LignesAvoirAsync or LignesEntreeAsync, then the
 * related documents through DocumentsLiesAsync, then the author names. Both line loaders call
 * ProfilsAsync to attach regulatory flags per product. Every query runs one after another on that
 * single context, which is disposed when the load ends.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Models;
using BrinoVan.DomainModels.Models;

namespace DalvoNo.Modules.Stock.Fiche;

/// <summary>
/// Lecture en direct depuis la BDD de toutes les pièces qui composent
/// une fiche d'entrée : fiche, tiers, lignes, profils des produits et
/// documents liés — puis assemblage du <see cref="FicheEntree"/>.
///
/// Les montants, remises et totaux sont renvoyés tels qu'enregistrés.
/// </summary>
public sealed class FicheEntreeRepository
{
    /// <summary>
    /// Invoked once per ChargerAsync call, and the returned context is disposed at the end of that
    /// call, so the factory must hand out a new context each time; a shared instance would be
    /// unusable after the first load.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;

    /// <summary>Constructeur sans argument : chaque lecture ouvre un
    /// <see cref="AppDbContext"/> neuf.</summary>
    public FicheEntreeRepository()
        : this(() => new AppDbContext())
    {
    }

    /// <summary>Constructeur pour l'injection, avec une fabrique de
    /// contexte appelée à chaque lecture.</summary>
    public FicheEntreeRepository(Func<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Returns null when the id is zero or negative, or when no entry has it; otherwise returns a
    /// fully populated sheet.
    /// </summary>
    public async Task<FicheEntree?> ChargerAsync(
        int entreeId,
        CancellationToken ct = default)
    {
        // Rejects impossible ids before any context is opened.
        if (entreeId <= 0)
        {
            return null;
        }

        // A single context serves every helper below; because it is disposed on return, the
        // entities exposed through LigneFiche.Ligne come back detached.
        await using var db = _contextFactory();

        var e = await db.Set<EntreeSet>()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == entreeId, ct);
        if (e is null)
        {
            return null;
        }

        // The nature is needed before loading the lines, because it selects both the line loader
        // and the kind of related documents.
        var nature = NatureDe(e);

        // These locals keep their defaults unless the matching subtype fills them, so a
        // regularisation entry ends with a null counterparty, an empty counterparty label and a
        // zero invoice total.
        string? numero = null, tiers = null, tel = null, adr = null;
        string tiersLibelle = "";
        int? clientId = null;
        DateTime? echeance = null;
        decimal? dette = null, credit = null, echangesRecus = null, echangesEnvoyes = null;
        decimal totalFacture = 0m;
        string? reclamation = null, motifRetour = null;
        bool reclamationReglee = false;
        int remisesAnnee = 0;
        decimal totalRemisesAnnee = 0m;

        // Dispatches on the concrete entry type; any other type, such as an inventory entry, keeps
        // the defaults above.
        switch (e)
        {
            case EntreeFournisseurSet f:
                numero = f.Numero;
                totalFacture = f.TotalNetFacture;
                echeance = f.Echeance;
                reclamation = f.Reclamation;
                reclamationReglee = f.IsReclamationRegle;
                tiersLibelle = "Fournisseur";
                (tiers, dette) = await FournisseurAsync(db, f.FournisseurId, ct);
                // For a financial discount, this counts and sums every financial discount from the
                // same supplier within the calendar year of this entry, this entry included. An
                // entry dated in March queries from January 1 of that year up to, but excluding,
                // January 1 of the next. An empty result gives a count of 0 and a sum of 0.
                if (f.IsRemiseFinanciere)
                {
                    var debut = new DateTime(f.DateEntree.Year, 1, 1);
                    var fin = debut.AddYears(1);
                    var remises = await db.Set<EntreeFournisseurSet>()
                        .AsNoTracking()
                        .Where(x => x.IsRemiseFinanciere
                                 && x.FournisseurId == f.FournisseurId
                                 && x.DateEntree >= debut
                                 && x.DateEntree < fin)
                        .Select(x => x.TotalNet)
                        .ToListAsync(ct);
                    remisesAnnee = remises.Count;
                    totalRemisesAnnee = remises.Sum();
                }
                break;

            case EntreeAvoirSet a:
                numero = a.Numero;
                totalFacture = a.TotalNetFacture;
                tiersLibelle = "Fournisseur";
                (tiers, dette) = await FournisseurAsync(db, a.FournisseurId, ct);
                break;

            // If the partner pharmacy row is missing, the name and both exchange totals all stay
            // null.
            case EntreesEchangeRecuSet ex2:
                tiersLibelle = "Pharmacie partenaire";
                var ph = await db.Set<PharmaciePartenaireSet>()
                    .AsNoTracking()
                    .Where(p => p.Id == ex2.PharmaciePartenaireId)
                    .Select(p => new
                    {
                        p.Nom,
                        p.TotalEchangeRecus,
                        p.TotalEchangeEnvoyes,
                    })
                    .FirstOrDefaultAsync(ct);
                tiers = ph?.Nom;
                echangesRecus = ph?.TotalEchangeRecus;
                echangesEnvoyes = ph?.TotalEchangeEnvoyes;
                break;

            case EntreesAchatClientSet ec:
                tiersLibelle = "Client";
                clientId = ec.ClientSetId;
                // The full name is built in the query and trimmed, so a blank first or last name
                // leaves no stray space.
                var cl = await db.Clients
                    .AsNoTracking()
                    .Where(c => c.Id == ec.ClientSetId)
                    .Select(c => new
                    {
                        c.Solde,
                        Nom = (c.Nom + " " + c.Prenom).Trim(),
                    })
                    .FirstOrDefaultAsync(ct);
                tiers = cl?.Nom;
                credit = cl?.Solde;
                break;

            case EntreeRegularisationSet reg:
                motifRetour = reg.Motif;
                break;
        }

        // Credit note lines come from the credit note table, joined to their original entry lines;
        // every other nature reads the entry lines directly.
        var lignes = nature == NatureFiche.Avoir
            ? await LignesAvoirAsync(db, entreeId, ct)
            : await LignesEntreeAsync(db, entreeId, ct);

        // The lines are passed in because, for a credit note, the related documents are found from
        // the entry ids on its lines.
        var docs = await DocumentsLiesAsync(db, entreeId, nature, lignes, ct);

        // Noms des auteurs : la piste d'audit ne conserve que les ids.
        var ids = new[] { e.CreatedBy, e.LastModifiedBy }
            .Where(i => i.HasValue)
            .Select(i => i!.Value)
            .Distinct()
            .ToList();
        Dictionary<int, string> noms;
        // When neither audit id is set, the employee query is skipped.
        if (ids.Count == 0)
        {
            noms = new();
        }
        else
        {
            var employes = await db.Set<EmployeSet>()
                .AsNoTracking()
                .Where(v => ids.Contains(v.Id))
                .Select(v => new { v.Id, v.Nom, v.Prenom })
                .ToListAsync(ct);
            // The ids are distinct and each employee id matches at most one row, so ToDictionary
            // cannot meet a duplicate key here.
            noms = employes.ToDictionary(
                v => v.Id,
                v => (v.Nom + " " + v.Prenom).Trim());
        }

        // A null id means no author was recorded. An id with no matching employee still shows as
        // text, for example id 7 becomes "employé n° 7".
        string Nom(int? id) =>
            id is null
                ? "le titulaire"
                : noms.TryGetValue(id.Value, out var n) ? n : $"employé n° {id}";

        // Amounts are copied exactly as stored; TotalNetFacture is non-zero only for supplier
        // entries and credit notes, which are the only cases that set it.
        return new FicheEntree
        {
            Id = e.Id,
            Nature = nature,
            Numero = numero,
            Tiers = tiers,
            TiersLibelle = tiersLibelle,
            ClientId = clientId,
            DateEntree = e.DateEntree,
            DateSaisie = e.DateSaisie,
            CreatedAt = e.CreatedAt,
            CreePar = Nom(e.CreatedBy),
            LastModifiedAt = e.LastModifiedAt,
            ModifiePar = Nom(e.LastModifiedBy),
            DateCloture = e.DateCloture,
            Echeance = echeance,
            Observation = e.Observation,
            Motif = motifRetour,
            Reclamation = reclamation,
            ReclamationReglee = reclamationReglee,
            RemiseGlobale = e.IsRemiseGlobal,
            RistourneDeduite = e.IsRistourneDeduite,
            TotalHt = e.TotalHt,
            TotalTva = e.TotalTva,
            TotalTtc = e.TotalTtc,
            TotalRemise = e.TotalRemise,
            TotalRemiseGlobal = e.TotalRemiseGlobal,
            TotalNet = e.TotalNet,
            TotalNetFacture = totalFacture,
            TotalVente = e.TotalVente,
            DetteFournisseur = dette,
            CreditClient = credit,
            EchangesRecus = echangesRecus,
            EchangesEnvoyes = echangesEnvoyes,
            RemisesAnnee = remisesAnnee,
            TotalRemisesAnnee = totalRemisesAnnee,
            Lignes = lignes,
            DocumentsLies = docs,
        };
    }

    /// <summary>
    /// Returns (null, null) when the supplier is not found, so the caller sees no name and no
    /// balance.
    /// </summary>
    private static async Task<(string? Nom, decimal? Solde)> FournisseurAsync(
        AppDbContext db,
        Guid id,
        CancellationToken ct)
    {
        var f = await db.Fournisseurs
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new { x.Nom, x.Solde })
            .FirstOrDefaultAsync(ct);
        return (f?.Nom, f?.Solde);
    }

    /// <summary>Documents liés à la fiche : pour un avoir, les entrées
    /// d'origine de ses lignes ; pour une facture ou un BL, les avoirs qui
    /// en reprennent des lignes — rangés par date d'entrée.</summary>
    private static async Task<List<DocumentLie>> DocumentsLiesAsync(
        AppDbContext db,
        int entreeId,
        NatureFiche nature,
        List<LigneFiche> lignes,
        CancellationToken ct)
    {
        List<int> ids;
        // For a credit note, the ids come from the lines already loaded in memory. A line whose
        // original entry line is missing carries EntreeId 0 and is dropped, and so is the credit
        // note's own id.
        if (nature == NatureFiche.Avoir)
        {
            ids = lignes
                .Select(l => l.EntreeId)
                .Where(i => i > 0 && i != entreeId)
                .Distinct()
                .ToList();
        }
        else if (nature is NatureFiche.Facture or NatureFiche.BL)
        {
            // Facture ou BL : les avoirs liés (lignes de même entrée)
            ids = await db.Set<LigneAvoirSet>()
                .AsNoTracking()
                .Where(la => la.LigneEntreeSet.EntreeId == entreeId)
                .Select(la => la.EntreeAvoirSetId)
                .Distinct()
                .ToListAsync(ct);
        }
        else
        {
            // Other natures have no related documents.
            return new List<DocumentLie>();
        }

        // Skips the second query when nothing is linked.
        if (ids.Count == 0)
        {
            return new List<DocumentLie>();
        }

        // Loads the base type so the label switch below can recognise each concrete subtype.
        var entrees = await db.Set<EntreeSet>()
            .AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .ToListAsync(ct);

        // Sorting and labelling happen in memory. A BL-type supplier entry numbered 12 is labelled
        // "BL d'origine n° 12 du " followed by its date in dd/MM/yyyy form; any other supplier
        // entry type is labelled "Facture".
        return entrees
            .OrderBy(e => e.DateEntree)
            .Select(e => new DocumentLie
            {
                Id = e.Id,
                Libelle = e switch
                {
                    EntreeAvoirSet a =>
                        $"Avoir n° {a.Numero} du {e.DateEntree:dd/MM/yyyy}",
                    EntreeFournisseurSet f =>
                        $"{(f.TypeEntree == TypeEntree.BL ? "BL" : "Facture")} d'origine n° {f.Numero} du {e.DateEntree:dd/MM/yyyy}",
                    _ => $"Document n° {e.Id}",
                },
            })
            .ToList();
    }

    /// <summary>Nature d'une fiche d'après le type de l'entrée.</summary>
    public static NatureFiche NatureDe(EntreeSet e) => e switch
    {
        EntreeFournisseurSet { IsRemiseFinanciere: true } => NatureFiche.RemiseFinanciere,
        EntreeFournisseurSet f => f.TypeEntree == TypeEntree.BL
            ? NatureFiche.BL
            : NatureFiche.Facture,
        EntreeAvoirSet => NatureFiche.Avoir,
        EntreesEchangeRecuSet => NatureFiche.EchangeRecu,
        EntreesAchatClientSet => NatureFiche.AchatClient,
        EntreeRegularisationSet => NatureFiche.Regularisation,
        EntreeInventaireSet => NatureFiche.Inventaire,
        _ => NatureFiche.Autre,
    };

    /// <summary>Une entrée (facture / BL / échange / achat / régul).</summary>
    private static async Task<List<LigneFiche>> LignesEntreeAsync(
        AppDbContext db,
        int entreeId,
        CancellationToken ct)
    {
        // Lines are ordered by id, which gives a stable display order; the product is included for
        // its name and current stock.
        var lignes = await db.LigneEntrees
            .AsNoTracking()
            .Include(l => l.Produit)
            .Where(l => l.EntreeId == entreeId)
            .OrderBy(l => l.Id)
            .ToListAsync(ct);

        // Fills a missing commercial name from the product. The change exists only in memory on
        // the detached entity, and it is visible through LigneFiche.Ligne.
        foreach (var l in lignes)
        {
            if (string.IsNullOrEmpty(l.NomCommercial) && l.Produit is not null)
            {
                l.NomCommercial = l.Produit.NomCommercial;
            }
        }

        // Each product id among these lines is passed to ProfilsAsync, which drops Guid.Empty and
        // repeated ids before querying.
        var profils = await ProfilsAsync(
            db, lignes.Select(l => l.ProduitId), ct);

        // Restant is clamped at zero, so Qte 10 with QteSortie 12 gives 0. A product with no
        // profile gets false for both flags and a null Psychotrope.
        return lignes.Select(l => new LigneFiche
        {
            Id = l.Id,
            EntreeId = l.EntreeId,
            ProduitId = l.ProduitId,
            Produit = l.Produit?.NomCommercial ?? l.NomCommercial ?? "(produit supprimé)",
            CodeBarre = l.CodeBarre,
            Lot = l.Lot,
            Expiration = l.Expiration,
            Qte = l.Qte,
            QteReclamation = l.QteReclamation,
            Bonus = FicheEntree.TexteBonus(l.TypeBonus, l.ValeurBonus),
            PrixHt = l.PrixHt,
            Tva = l.Tva,
            Shp = l.Shp,
            Remise = l.Remise,
            NetBoite = l.Net,
            TotalHt = l.TotalHt,
            TotalTtc = l.TotalTtc,
            TotalTva = l.TotalTva,
            TotalPpa = l.TotalPpa,
            TotalShp = l.TotalShp,
            PrixVrac = l.IsVrac ? l.PrixVrac : null,
            Ppa = l.Ppa,
            PrixVente = l.PrixVente,
            MargePct = FicheEntree.MargeSurCout(l.PrixVente, l.Net),
            Vendu = l.QteSortie,
            Restant = Math.Max(0m, l.Qte - l.QteSortie),
            StockProduit = l.Produit?.QteStock ?? 0m,
            TotalNet = l.TotalNet,
            ChaineDuFroid = profils.TryGetValue(l.ProduitId, out var p)
                            && p.ChaineDuFroid,
            Psychotrope = profils.TryGetValue(l.ProduitId, out var p2)
                ? p2.Psychotrope
                : null,
            MargeEtroite = profils.TryGetValue(l.ProduitId, out var p3)
                           && p3.MargeEtroite,
            Reclamation = l.Reclamation,
            ReclamationReglee = l.IsReclamationRegle,
            Observation = l.Observation,
            IsVrac = l.IsVrac,
            Ligne = l,
        }).ToList();
    }

    /// <summary>Un avoir : ses lignes, complétées par la ligne d'entrée
    /// d'origine (produit, lot, expiration, prix) ; les totaux sont ceux
    /// de l'avoir.</summary>
    private static async Task<List<LigneFiche>> LignesAvoirAsync(
        AppDbContext db,
        int avoirId,
        CancellationToken ct)
    {
        // The original entry line and its product are included because a credit note line holds
        // only the credit quantity and its totals.
        var lignes = await db.Set<LigneAvoirSet>()
            .AsNoTracking()
            .Include(la => la.LigneEntreeSet)
                .ThenInclude(l => l.Produit)
            .Where(la => la.EntreeAvoirSetId == avoirId)
            .OrderBy(la => la.Id)
            .ToListAsync(ct);

        // Only lines that still reference an original entry line contribute product ids.
        var profils = await ProfilsAsync(
            db,
            lignes
                .Where(la => la.LigneEntreeSet is not null)
                .Select(la => la.LigneEntreeSet!.ProduitId),
            ct);

        return lignes.Select(la =>
        {
            var l = la.LigneEntreeSet;
            // Without an original line or a profile, the tuple default applies: false, null,
            // false.
            var p = l is not null && profils.TryGetValue(l.ProduitId, out var prof)
                ? prof
                : default;
            // Unit data comes from the original line and totals from the credit note line. Qte is
            // the quantity originally received, while QteAvoir is the quantity credited. A missing
            // original line yields Id 0, EntreeId 0 and Guid.Empty.
            return new LigneFiche
            {
                ChaineDuFroid = p.ChaineDuFroid,
                Psychotrope = p.Psychotrope,
                MargeEtroite = p.MargeEtroite,
                Vendu = l?.QteSortie ?? 0m,
                Restant = l is not null ? Math.Max(0m, l.Qte - l.QteSortie) : 0m,
                Id = l?.Id ?? 0,
                EntreeId = l?.EntreeId ?? 0,
                ProduitId = l?.ProduitId ?? Guid.Empty,
                Produit = l?.Produit?.NomCommercial ?? "(lot introuvable)",
                CodeBarre = l?.CodeBarre,
                Lot = l?.Lot,
                Expiration = l?.Expiration,
                Qte = l?.Qte ?? 0m,
                QteAvoir = la.Qte,
                PrixHt = l?.PrixHt ?? 0m,
                Tva = l?.Tva ?? 0m,
                NetBoite = l?.Net ?? 0m,
                Ppa = l?.Ppa ?? 0m,
                PrixVente = l?.PrixVente ?? 0m,
                TotalNet = la.TotalNet,
                TotalHt = la.TotalHt,
                TotalTtc = la.TotalTtc,
                TotalTva = la.TotalTva,
                TotalPpa = la.TotalPpa,
                TotalShp = la.TotalShp,
                Shp = l?.Shp ?? 0m,
                Ligne = l,
            };
        }).ToList();
    }

    /// <summary>Profil réglementaire (chaîne du froid, psychotrope ou
    /// stupéfiant, marge thérapeutique étroite) des produits donnés, lu
    /// sur la DCI de chaque médicament. Les produits sans DCI ne figurent
    /// pas dans le résultat.</summary>
    private static async Task<Dictionary<Guid, (bool ChaineDuFroid, string? Psychotrope, bool MargeEtroite)>> ProfilsAsync(
        AppDbContext db,
        IEnumerable<Guid> produits,
        CancellationToken ct)
    {
        // Guid.Empty is filtered out here; it comes from credit note lines whose original line is
        // missing.
        var ids = produits.Where(g => g != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new();
        }

        // Products absent from SPMedicaments and medications without a DCI return no row, so they
        // are missing from the dictionary.
        var lignes = await db.SPMedicaments
            .AsNoTracking()
            .Where(m => ids.Contains(m.Id) && m.DCI != null)
            .Select(m => new
            {
                Id = m.Id,
                Code = m.DCI!.Code,
                Nom = m.DCI.Nom,
                m.DCI.EstStupefiant,
                m.DCI.ListePsychotrope,
            })
            .ToListAsync(ct);

        // Cold chain is set when the DCI code, after leading spaces are removed, starts with "14B"
        // in any case, so " 14b" counts. A narcotic flag takes precedence over either psychotrope
        // list, and an unlisted DCI gives null.
        return lignes.ToDictionary(
            x => x.Id,
            x => (
                ChaineDuFroid: (x.Code ?? "").TrimStart()
                    .StartsWith("14B", StringComparison.OrdinalIgnoreCase),
                Psychotrope: x.EstStupefiant
                    ? "Stupéfiant"
                    : x.ListePsychotrope == ListePsychotrope.ListeII
                        ? "Psychotrope liste II"
                        : x.ListePsychotrope == ListePsychotrope.ListeI
                            ? "Psychotrope liste I"
                            : null,
                MargeEtroite: CentraleCommandesViewModel.MargeTherapeutiqueEtroite(
                    x.Nom ?? "")
            ));
    }
}
