using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;

/// <summary>
/// Lecture / écriture de la <see cref="ApprentissageFacture"/> en base. Le fonctionnement de
/// l'application ne doit pas dépendre du succès de la persistance de l'apprentissage : toutes
/// les méthodes avalent leurs exceptions dans le pire cas (base indisponible, etc.).
/// </summary>
public class ApprentissageFactureRepository
{
    private readonly Func<AppDbContext> _factory;

    public ApprentissageFactureRepository(Func<AppDbContext> factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>
    /// Nombre de valeurs retenues par fournisseur et par clé lors de l'élagage : les plus
    /// récentes sont gardées, les autres sont supprimées.
    /// </summary>
    public const int IndicesGardes = 10;

    /// <summary>
    /// Les derniers achats (prix et SHP) de produits chez un fournisseur sur les deux dernières
    /// années, du plus récent au plus ancien — au plus <paramref name="n"/> par produit demandé.
    /// Vide en mode dégradé.
    /// </summary>
    public async Task<Dictionary<Guid, List<AchatPasse>>> DerniersAchatsAsync(
        Guid fournisseurId, IEnumerable<Guid> produitIds, int n = 3)
    {
        // Empty Guids and duplicates are removed before the Contains, which keeps the SQL IN list
        // minimal; a null sequence would throw here, outside the try.
        var ids = produitIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (fournisseurId == Guid.Empty || ids.Count == 0) return new();

        try
        {
            using var ctx = _factory();
            // The window starts at midnight two years ago: on 15 March it includes entries dated
            // 15 March two years earlier.
            var depuis = DateTime.Today.AddYears(-2);

            var lignes = await ctx.LigneEntrees.AsNoTracking()
                .Where(l => ids.Contains(l.ProduitId)
                         && l.Entree is EntreeFournisseurSet
                         && ((EntreeFournisseurSet)l.Entree!).FournisseurId == fournisseurId
                         && l.Entree!.DateEntree >= depuis)
                .Select(l => new
                {
                    l.ProduitId, l.Entree!.DateEntree, l.EntreeId, l.PrixHt, l.Ppa, l.Shp,
                })
                .ToListAsync();

            return lignes.GroupBy(l => l.ProduitId)
                         .ToDictionary(
                             g => g.Key,
                             g => g.OrderByDescending(l => l.DateEntree).ThenByDescending(l => l.EntreeId)
                                   .Take(n)
                                   .Select(l => new AchatPasse(l.DateEntree, l.PrixHt, l.Ppa, l.Shp))
                                   .ToList());
        }
        catch
        {
            // La base est indisponible ou en mode dégradé : pas de dernier achat. La ligne
            // s'importe à vide, comme avant.
            return new();
        }
    }

    /// <summary>
    /// Le contexte des produits — la nature <see cref="SPMedicament"/> ou non, le dernier SHP
    /// pratiqué et sa date — servant au calcul du SHP lors de l'association des lignes. Sur les
    /// deux dernières années, quel que soit le fournisseur. Vide en mode dégradé.
    /// </summary>
    public async Task<Dictionary<Guid, ContexteShp>> ContexteShpAsync(
        IEnumerable<Guid> produitIds)
    {
        var ids = produitIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return new();

        try
        {
            using var ctx = _factory();

            var produits = await ctx.Set<ProduitSet>().AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, Medicament = p is SPMedicament })
                .ToListAsync();

            // Les deux années qui précèdent, tous fournisseurs confondus.
            var depuis = DateTime.Today.AddYears(-2);

            var lignes = await ctx.LigneEntrees.AsNoTracking()
                .Where(l => ids.Contains(l.ProduitId)
                         && l.Entree is EntreeFournisseurSet
                         && l.Entree!.DateEntree >= depuis)
                .Select(l => new
                {
                    l.ProduitId, l.Shp, DateEntree = l.Entree!.DateEntree, l.Id,
                })
                .ToListAsync();

            var derniers = lignes.GroupBy(l => l.ProduitId)
                                 .ToDictionary(
                                     g => g.Key,
                                     g => g.OrderByDescending(l => l.DateEntree)
                                           .ThenByDescending(l => l.Id).First());

            // The result comes from the products that were found, not from the ids requested: an
            // unknown id is missing from the dictionary. A product with no purchase in the window
            // gets a null SHP and a null date.
            return produits.ToDictionary(
                p => p.Id,
                p => derniers.TryGetValue(p.Id, out var l)
                    ? new ContexteShp(p.Medicament, l.Shp, l.DateEntree)
                    : new ContexteShp(p.Medicament, null, null));
        }
        catch
        {
            // Base indisponible ou mode dégradé : aucun contexte — les lignes s'importent
            // comme avant, le SHP restant saisi.
            return new();
        }
    }

    /// <summary>Charge l'apprentissage à partir de toutes les observations comptées en base.
    /// En cas d'échec : l'apprentissage vide (l'import doit rester opérationnel même base
    /// indisponible).</summary>
    public async Task<ApprentissageFacture> ChargerAsync()
    {
        try
        {
            using var ctx = _factory();
            var observations = await ctx.ApprentissagesFacture.AsNoTracking()
                .Select(a => new { a.Nature, a.FournisseurId, a.Cle, a.Valeur, a.Compteur, a.DerniereFois })
                .ToListAsync();
            var donnees = new ApprentissageFacture(observations
                .Select(a => new ObservationComptee(
                    a.Nature, a.FournisseurId, a.Cle, a.Valeur, a.Compteur, a.DerniereFois)));
            return donnees;
        }
        catch
        {
            // On failure, the empty learning set is returned rather than a partial one.
            return ApprentissageFacture.Vide;
        }
    }

    /// <summary>Incrémente (ou crée) chacune des observations fournies pour le fournisseur donné.
    /// Les clés et valeurs sont bornées à 500 caractères avant stockage. En cas d'échec base
    /// indisponible : avalé, l'import est déjà terminé.
    /// <para/>
    /// Si l'enregistrement échoue en première tentative sur une <see cref="DbUpdateException"/>
    /// (par exemple une violation de l'index unique par une écriture concurrente), on rejoue
    /// une fois à zéro plutôt que de perdre l'apprentissage.</summary>
    public async Task EnregistrerAsync(IReadOnlyCollection<ObservationFacture> observations, DateTime maintenant)
    {
        // Bounding happens before Distinct: two observations that differ only past character 500
        // become one, and each record is counted only once per call.
        var distincts = observations
            .Select(o => o with { Cle = Borner(o.Cle), Valeur = Borner(o.Valeur) })
            .Distinct()
            .ToList();
        if (distincts.Count == 0) return;

        // Two attempts at most: a DbUpdateException on the first attempt rebuilds a fresh context
        // and reloads the existing rows, so rows inserted concurrently are incremented instead of
        // being inserted a second time. Any other failure, or a second DbUpdateException, ends the
        // method silently.
        for (var tentative = 1; tentative <= 2; tentative++)
        {
            try
            {
                using var ctx = _factory();
                var fournisseurs = distincts.Select(o => o.FournisseurId).Distinct().ToList();
                var cles = distincts.Select(o => o.Cle).Distinct().ToList();

                var existants = (await ctx.ApprentissagesFacture
                    .Where(a => fournisseurs.Contains(a.FournisseurId)
                                && cles.Contains(a.Cle))
                    .ToListAsync())
                    .ToDictionary(a => (a.Nature, a.FournisseurId, a.Cle, a.Valeur));

                foreach (var obs in distincts)
                {
                    if (existants.TryGetValue((obs.Nature, obs.FournisseurId, obs.Cle, obs.Valeur), out var existant))
                    {
                        existant.Compteur++;
                        existant.DerniereFois = maintenant;
                    }
                    else
                    {
                        ctx.ApprentissagesFacture.Add(new ApprentissageFactureSet
                        {
                            Nature = obs.Nature,
                            FournisseurId = obs.FournisseurId,
                            Cle = obs.Cle,
                            Valeur = obs.Valeur,
                            Compteur = 1,
                            PremiereFois = maintenant,
                            DerniereFois = maintenant,
                        });
                    }
                }

                await ctx.SaveChangesAsync();

                // Pruning runs only after the save succeeds, on the same context, and only for the
                // suppliers touched here. Its own failures are swallowed, so they never cancel the
                // recorded observations.
                await ElaguerIndicesAsync(ctx, fournisseurs);
                return;
            }
            catch (DbUpdateException) when (tentative == 1)
            {
                // Course avec une exécution concurrente : on rejoue à zéro, en relisant les
                // lignes écrites entre-temps.
            }
            catch
            {
                return;
            }
        }
    }

    /// <summary>Tronque la chaîne à 500 caractères au plus.</summary>
    private static string Borner(string s)
    {
        // Substring counts UTF-16 code units, so a surrogate pair can be split at the boundary.
        if (s.Length > 500) return s.Substring(0, 500);
        return s;
    }

    /// <summary>Élague les observations excédentaires des fournisseurs touchés : pour chaque
    /// fournisseur et chaque clé, on ne garde que les <see cref="IndicesGardes"/> plus récentes.
    /// Erreurs silencieuses.</summary>
    private static async Task ElaguerIndicesAsync(AppDbContext ctx, IReadOnlyCollection<Guid> fournisseurs)
    {
        try
        {
            var indices = await ctx.ApprentissagesFacture
                .Where(a => fournisseurs.Contains(a.FournisseurId) && a.Nature == ApprentissageFacture.NatureIndice)
                .Select(a => new { a.Id, a.FournisseurId, a.Cle, a.DerniereFois })
                .ToListAsync();

            var aRetirer = indices
                .GroupBy(a => (a.FournisseurId, a.Cle))
                .SelectMany(g => g.OrderByDescending(a => a.DerniereFois)
                                  .ThenByDescending(a => a.Id)
                                  .Skip(IndicesGardes))
                .Select(a => a.Id)
                .ToList();

            if (aRetirer.Count == 0) return;

            // ExecuteDeleteAsync deletes in the database directly, without going through the
            // change tracker or SaveChanges.
            await ctx.ApprentissagesFacture
                .Where(a => aRetirer.Contains(a.Id))
                .ExecuteDeleteAsync();
        }
        catch
        {
            // Les indices en trop restent où ils sont — l'apprentissage en épargne juste un peu.
        }
    }
}
