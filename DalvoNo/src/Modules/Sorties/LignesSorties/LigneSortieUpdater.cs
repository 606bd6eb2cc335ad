using System.Collections.Generic;
using DalvoNo.Modules.Core.DependenciesUpdater;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.LignesSorties;

public class LigneSortieUpdater : PropertyUpdater<LigneSortieSet>
{
    public static LigneSortieUpdater Instance { get; } = new LigneSortieUpdater();

    public static Dictionary<string, System.Func<LigneSortieSet, decimal>> Formules
    {
        get
        {
            // Touching Instance forces the constructor to run and fill Functions before the
            // dictionary is returned.
            _ = Instance;
            return Functions;
        }
    }

    public LigneSortieUpdater()
    {
        // In bulk (vrac) mode the total uses the unit price times units, and Qte is derived in
        // boxes: 10 units over a pack of 30 give about 0.33 box.
        Functions = new Dictionary<string, System.Func<LigneSortieSet, decimal>>()
        {
            {
                nameof(LigneSortieSet.TotalVente),
                  l => l.IsVrac ? l.PrixVrac * l.QteUnites : l.PrixVente * l.Qte
            },
            {
                nameof(LigneSortieSet.Qte),
                  l => (l.IsVrac && l.NbrUnitesParConditionnement > 0)
                      ? l.QteUnites / l.NbrUnitesParConditionnement
                      : l.Qte
            },
            {
                nameof(LigneSortieSet.TotalMajoration),
                  l => l.TotalVente - (l.PrixAchat * l.Qte)
            }
        };
    }

    /// <summary>
    /// Tolérance d'arrondi du stock en boîtes entières. En mode fragmenté,
    /// la quantité en boîtes (Qte) est une valeur décimale (ex: 0,33 boîte pour
    /// 10 unités sur un conditionnement de 30). Force équilibrée entre tolérer
    /// l'arrondi naturel (0,333..34) et capter une vraie rupture (1,000 boîte
    /// vendue alors qu'il ne reste que 0,50).
    /// </summary>
    public static readonly decimal ToleranceStockBoites = 0.0001m;

    /// <summary>
    /// A new dictionary is built on each read. A change to a key field lists the fields to
    /// recompute; TotalVente itself cascades to TotalMajoration.
    /// </summary>
    protected override Dictionary<string, List<string>> DependencyGraph => new()
    {
        [nameof(LigneSortieSet.QteUnites)] = [nameof(LigneSortieSet.Qte), nameof(LigneSortieSet.TotalVente)],
        [nameof(LigneSortieSet.Qte)] = [nameof(LigneSortieSet.TotalVente), nameof(LigneSortieSet.TotalMajoration)],
        [nameof(LigneSortieSet.PrixVente)] = [nameof(LigneSortieSet.TotalVente)],
        [nameof(LigneSortieSet.PrixVrac)] = [nameof(LigneSortieSet.TotalVente)],
        [nameof(LigneSortieSet.PrixAchat)] = [nameof(LigneSortieSet.TotalMajoration)],
        [nameof(LigneSortieSet.TotalVente)] = [nameof(LigneSortieSet.TotalMajoration)],
        [nameof(LigneSortieSet.IsVrac)] = [nameof(LigneSortieSet.Qte), nameof(LigneSortieSet.TotalVente)],
        [nameof(LigneSortieSet.NbrUnitesParConditionnement)] = [nameof(LigneSortieSet.Qte), nameof(LigneSortieSet.TotalVente)]
    };
}
