using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Règle de verrouillage de la quantité en sortie. La saisie manuelle est refusée quand les
/// paramètres l'interdisent, ou quand elle est réservée aux produits désignés et que le produit
/// de la ligne n'en fait pas partie.
/// </summary>
/// <remarks>
/// La liste des produits désignés (<c>QteModifiableManuellement</c>) est tenue en mémoire et
/// interrogée pour chaque ligne.
/// </remarks>
public static class PolitiqueQteSortie
{
    /// <summary>
    /// Contexte de lecture utilisé pour récupérer la liste des produits désignés.
    /// </summary>
    private static Func<DbContext>? _contexte;

    // `volatile` sur la référence suffit : le tampon est toujours remplacé par une liste neuve,
    // jamais muté sur place.
    private static volatile HashSet<Guid> _designes = [];

    /// <summary>
    /// Vrai une fois la liste des désignations chargée.
    /// </summary>
    public static bool Charge { get; private set; }

    /// <summary>Nombre de produits désignés, pour le diagnostic.</summary>
    public static int NombreDesignes => _designes.Count;

    /// <summary>
    /// Verrouillage d'une ligne à partir de ses faits.
    /// </summary>
    public static bool Verrouillee(bool autoriserSaisieManuelle, ModeQteManuelleSortie mode, bool produitDesigne)
        => !autoriserSaisieManuelle || (mode == ModeQteManuelleSortie.ProduitsDesignes && !produitDesigne);

    /// <summary>
    /// Verrouillage d'une ligne à partir de l'identifiant de son produit.
    /// </summary>
    public static bool Verrouillee(Guid produitId)
    {
        // The settings are read once, so both values come from the same snapshot even if the cache
        // is replaced meanwhile.
        var paramètres = ParametresCache.Current;

        // With no settings loaded, manual entry is allowed for every product, so no line is
        // locked.
        return Verrouillee(
            paramètres?.AutoriserModificationQteSortie ?? true,
            paramètres?.ModeQteManuelleSortie ?? ModeQteManuelleSortie.TousLesProduits,
            EstDesigne(produitId));
    }

    /// <summary>
    /// Produit explicitement désigné dans les Paramètres.
    /// </summary>
    public static bool EstDesigne(Guid produitId)
        => produitId != Guid.Empty && _designes.Contains(produitId);

    /// <summary>
    /// Remplace et publie la liste des désignations. Appelée notamment par <see cref="ChargerAsync"/>.
    /// </summary>
    public static void Appliquer(IEnumerable<Guid>? produitsDesignes)
    {
        // Empty ids are dropped, and EstDesigne refuses them too, so Guid.Empty is never
        // designated. Duplicates collapse in the set. A null input clears the list but still marks
        // it loaded.
        HashSet<Guid> nouveau = produitsDesignes is null ? [] : [.. produitsDesignes.Where(id => id != Guid.Empty)];

        // The set is fully built before the reference is swapped, so readers see either the whole
        // old list or the whole new one.
        _designes = nouveau;
        // This is set after publishing, so once Charge reads true the new list is already in
        // place.
        Charge = true;
    }

    /// <summary>
    /// Fournisseur du contexte de lecture, enregistré au démarrage par l'application.
    /// </summary>
    public static void Initialiser(Func<DbContext> fabriqueContexte) => _contexte = fabriqueContexte;

    /// <summary>
    /// Liste des produits désignés, lue dans un contexte jetable.
    /// </summary>
    public static async Task ChargerAsync()
    {
        // If Initialiser was never called, loading does nothing and Charge keeps its previous
        // value.
        if (_contexte is null)
        {
            return;
        }
        // The context is disposed when the method ends, after the query has completed.
        using var db = _contexte();

        // Projection plutôt que chargement des lignes complètes.
        Appliquer(await db.Set<ProduitSet>()
            .AsNoTracking()
            .Where(p => p.QteModifiableManuellement)
            .Select(p => p.Id)
            .ToListAsync());
    }
}
