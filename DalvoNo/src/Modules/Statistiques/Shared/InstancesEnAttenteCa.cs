using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Shared;

/// <summary>
/// Instances CHIFA en attente de règlement, non incluses dans le chiffre d'affaires :
/// nombre et montant sur une période.
/// </summary>
public sealed partial class InstancesEnAttenteCa
{
    /// <summary>Phrase plantée sur les tableaux de bord dont la période compte du CA brut.</summary>
    public const string Mention =
        "Les instances CHIFA non réglées ne sont pas incluses dans le chiffre d'affaires.";

    /// <summary>
    /// Nb and Montant are set only at construction; Detail and AEnAttente are derived from them.
    /// </summary>
    public int Nb { get; init; }
    public decimal Montant { get; init; }

    public bool AEnAttente => Nb > 0;
    public string Detail => Nb == 0
        ? "Aucune instance en attente sur la période."
        : $"Sur la période : {Nb} instance(s) en attente pour {Montant:N2} DA "
          + "— elles entreront dans le chiffre d'affaires à leur règlement, au jour de leur saisie.";
    public string MontantStr => $"{Montant:N2}";

    /// <summary>
    /// Cumule les instances en attente du mois donné, année par année.
    /// </summary>
    public static async Task<InstancesEnAttenteCa> LireMoisAsync(
        Func<AppDbContext> factory, int mois, IEnumerable<int> annees, CancellationToken ct = default)
    {
        int nb = 0;
        decimal montant = 0;
        // Distinct prevents counting the same year twice when the caller passes duplicates.
        foreach (var an in annees.Distinct())
        {
            // Dates are encoded as yyyyMMdd integers, e.g. March 2024 runs from 20240301 to
            // 20240331.
            var du = an * 10000 + mois * 100 + 1;
            // DaysInMonth handles 29 February in leap years; a month outside 1..12 throws here.
            var a = await LireAsync(factory, du, an * 10000 + mois * 100 + DateTime.DaysInMonth(an, mois), ct);
            nb += a.Nb;
            montant += a.Montant;
        }
        return new() { Nb = nb, Montant = montant };
    }

    /// <summary>
    /// Reverses the yyyyMMdd key: 20240315 gives 15 March 2024.
    /// </summary>
    private static DateTime DeCle(int k) => new(k / 10000, k / 100 % 100, k % 100);
}
