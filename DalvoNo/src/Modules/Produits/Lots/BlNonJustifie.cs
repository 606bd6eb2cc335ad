using System.Linq.Expressions;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// Décide de l'affichage du badge "BL sans facture" dans la liste des lots.
/// </summary>
public static class BlNonJustifie
{
    public const string Badge = "⚠ BL sans facture";
    public const string Explication = "Produit reçu sur bon de livraison : aucune facture fournisseur ne le couvre. Le signal disparaît dès qu'une facture de ce produit est saisie, ou que ce BL passe en type Facture.";

    /// <summary>
    /// Matches an invoice line whose entry number equals the number of the entry referenced by
    /// EntreeFournisseurSet.
    /// </summary>
    public static readonly Expression<Func<LigneEntreeSet, bool>> LigneDeFacture =
        l => l.Entree is EntreeFournisseurSet
             && ((EntreeFournisseurSet)l.Entree).TypeEntree == TypeEntree.Facture;


    /// <summary>
    /// Flags a stock row whose supplier entry is a BL, or whose observation starts with "Reprise de
    /// stock", unless it is a BL marked "TypeBl=BERRY". It also needs QteEntree above zero and no
    /// invoice line in the same entry.
    /// </summary>
    public static readonly Expression<Func<StockSet, bool>> Predicat =
        s => s.LigneEntreeSet != null
             && s.LigneEntreeSet.Entree is EntreeFournisseurSet
            && (((EntreeFournisseurSet)s.LigneEntreeSet.Entree).TypeEntree == TypeEntree.BL
                || (((EntreeFournisseurSet)s.LigneEntreeSet.Entree).Observation != null
                    && ((EntreeFournisseurSet)s.LigneEntreeSet.Entree).Observation.StartsWith("Reprise de stock"))) 
             && !(((EntreeFournisseurSet)s.LigneEntreeSet.Entree).TypeEntree == TypeEntree.BL
                  && ((EntreeFournisseurSet)s.LigneEntreeSet.Entree).Observation != null
                  && ((EntreeFournisseurSet)s.LigneEntreeSet.Entree).Observation.Contains("TypeBl=BERRY")) 
             && s.Qte > 0m
             && !s.LigneEntreeSet.Produit.LigneEntrees.AsQueryable().Any(LigneDeFacture);

    /// <summary>
    /// "Afficher les BL sans facture" : valeur forcée par <see cref="ActifForce"/> si elle
    /// existe, sinon le paramètre <c>SignalerBlSansFacture</c> (false par défaut).
    /// </summary>
    public static bool Actif
        => ActifForce ?? (ParametresCache.Current?.SignalerBlSansFacture ?? false);

    /// <summary>null = valeur réelle du cache, non null = valeur forcée.</summary>
    internal static bool? ActifForce { get; set; }

    /// <summary>
    /// Décide si une entrée est comprise comme un BL : une entrée de type BL, ou une
    /// observation commençant par "Reprise de stock (BL)".
    /// </summary>
    public static bool EntreeSurBl(TypeEntree type, string? observation)
        => type == TypeEntree.BL
           || (observation != null && observation.StartsWith("Reprise de stock (BL)", StringComparison.Ordinal));
}
