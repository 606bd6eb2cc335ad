using System.Linq.Expressions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// Décide du signalement d'un lot dont le prix de vente est en-dessous de son prix de revient.
/// </summary>
public static class MargeNegativeLot
{
    /// <summary>Prédicat côté SQL : marge négative à la boîte ou en vrac.</summary>
    public static readonly Expression<Func<StockSet, bool>> Predicat =
        s => s.LigneEntreeSet != null
             && ((s.LigneEntreeSet.PrixVente < s.LigneEntreeSet.Net)
                 || (s.LigneEntreeSet.IsVrac == true
                     && s.LigneEntreeSet.PrixVrac > 0m
                     && s.LigneEntreeSet.Produit.NbrUnitesParConditionnement > 0
                     && s.LigneEntreeSet.PrixVrac * s.LigneEntreeSet.Produit.NbrUnitesParConditionnement
                         < s.LigneEntreeSet.Net));

    /// <summary>Idem <see cref="Predicat"/> sans branche vrac.</summary>
    public static readonly Expression<Func<StockSet, bool>> PredicatBoite =
        s => s.LigneEntreeSet != null
             && s.LigneEntreeSet.PrixVente < s.LigneEntreeSet.Net;

    /// <summary>Idem <see cref="Predicat"/>, restreint à la part vrac.</summary>
    public static readonly Expression<Func<StockSet, bool>> PredicatVracSeul =
        s => s.LigneEntreeSet != null
             && s.LigneEntreeSet.IsVrac == true
             && s.LigneEntreeSet.PrixVrac > 0m
             && s.LigneEntreeSet.Produit.NbrUnitesParConditionnement > 0
             && s.LigneEntreeSet.PrixVrac * s.LigneEntreeSet.Produit.NbrUnitesParConditionnement
                 < s.LigneEntreeSet.Net;

    /// <summary>À la boîte : <c>PrixVente &lt; PrixRevient</c>.</summary>
    public static bool BoiteAPerte(decimal prixVente, decimal prixRevient)
        => prixVente < prixRevient;

    /// <summary>
    /// Vrac : prix passé au conditionnement (<c>PrixVrac * NbrUnitesParConditionnement</c>)
    /// strictement inférieur au prix de revient — sous condition que la ligne soit bien
    /// achetée en vrac, que <c>PrixVrac</c> ait bien été saisi (= 0 signifie aucun prix
    /// saisi, jamais signalé) et qu'il existe au moins une unité dans le conditionnement.
    /// </summary>
    public static bool VracAPerte(bool isVrac, decimal prixVrac, int nbrUnitesParConditionnement,
                                  decimal prixRevient)
        => isVrac
          && prixVrac > 0
          && nbrUnitesParConditionnement > 0
          && prixVrac * nbrUnitesParConditionnement < prixRevient;
}
