/*
 * Computes the derived amounts of a Chifa sale line from its raw fields. The constructor fills a
 * table of formulas keyed by property name, and the graph lists, for each property, the derived
 * properties that depend on it. Chains such as QteRemboursee → BaseRemboursement → MontantPS →
 * MtAssure follow from these edges.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Core.DependenciesUpdater;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.Sorties.LignesSorties.LignesSortiesChifa;

public class LigneSortieChifaUpdater : PropertyUpdater<LigneSortieChifaSet>
{
    /// <summary>
    /// Expression-bodied, so each use reads the current ChifaRates value rather than a copy taken
    /// at startup.
    /// </summary>
    private static decimal TAUX_MAJ_LOCAL => ChifaRates.TauxMajLocal;

    private static decimal TAUX_MAJ_INF_TR => ChifaRates.TauxMajInfTr;

    private static decimal VAL_MAJ_SUB => ChifaRates.MajSubParBoite;

    public LigneSortieChifaUpdater()
    {
        // Several formulas read other derived properties (TotalNonRembourse reads QteNonRembourse,
        // MtAssure reads MontantPS), so those must be current first. Example: ApplicTR, TarifRef
        // 80, PrixVente 100, QteRemboursee 2 gives BaseRemboursement 160; with TarifRef 0 it gives
        // 200. Math.Max keeps QteNonRembourse at 0 when QteRemboursee exceeds Qte.
        Functions = new Dictionary<string, Func<LigneSortieChifaSet, decimal>>
        {
            ["TotalVente"] = l => l.PrixVente * l.Qte,
            ["QteNonRembourse"] = l => l.IsRembourse ? Math.Max(0, l.Qte - l.QteRemboursee) : l.Qte,
            ["TotalNonRembourse"] = l => l.QteNonRembourse * l.PrixVente,
            // Tarif de référence retenu quand il est appliqué, positif et inférieur au prix de vente.
            ["BaseRemboursement"] = l => l.ApplicTR
                ? (l.TarifRef > 0 && l.TarifRef < l.PrixVente ? l.TarifRef : l.PrixVente) * l.QteRemboursee
                : l.PrixVente * l.QteRemboursee,
            ["MontantPS"] = l => decimal.Round(l.BaseRemboursement * l.Taux, 2),
            ["MtAssure"] = l => l.TotalVente - l.MontantPS,
            ["MajLocal"] = l => l.IsLocal ? Math.Round(l.MontantPS * TAUX_MAJ_LOCAL, 2) : 0,
            ["MajSub"] = l => l.IsSubstitue ? l.QteRemboursee * VAL_MAJ_SUB : 0,
            ["MajInfTR"] = l => l.IsInfTR ? Math.Round(l.MontantPS * TAUX_MAJ_INF_TR, 2) : 0,
            ["MtRejete"] = l => decimal.Round(l.QteRejetee * l.PrixVente, 2),
            ["QteAPayer"] = l => Math.Max(0, l.QteRejetee - l.QteRendue),
            ["MtAEncaisserSuiteRejet"] = l => decimal.Round(l.QteAPayer * l.PrixVente, 2),
        };
    }

    /// <summary>
    /// A new dictionary is built on each access. QteAPayer is both a computed target and a source,
    /// which carries a QteRendue change on to MtAEncaisserSuiteRejet.
    /// </summary>
    protected override Dictionary<string, List<string>> DependencyGraph => new()
    {
        ["Qte"] = ["TotalVente", "QteNonRembourse"],
        ["QteRemboursee"] = ["QteNonRembourse", "BaseRemboursement", "MajSub"],
        ["PrixVente"] = ["TotalVente", "BaseRemboursement", "TotalNonRembourse", "MtRejete", "MtAEncaisserSuiteRejet"],
        ["TarifRef"] = ["BaseRemboursement"],
        ["ApplicTR"] = ["BaseRemboursement"],
        ["BaseRemboursement"] = ["MontantPS"],
        ["Taux"] = ["MontantPS"],
        ["MontantPS"] = ["MtAssure", "MajLocal", "MajInfTR"],
        ["TotalVente"] = ["MtAssure"],
        ["QteNonRembourse"] = ["TotalNonRembourse"],
        ["IsRembourse"] = ["QteNonRembourse", "QteRemboursee"],
        ["IsLocal"] = ["MajLocal"],
        ["IsSubstitue"] = ["MajSub"],
        ["IsInfTR"] = ["MajInfTR"],
        ["IsRejected"] = ["MtRejete", "QteAPayer", "MtAEncaisserSuiteRejet"],
        ["QteRejetee"] = ["MtRejete", "QteAPayer"],
        ["QteRendue"] = ["QteAPayer"],
        ["QteAPayer"] = ["MtAEncaisserSuiteRejet"],
    };
}
