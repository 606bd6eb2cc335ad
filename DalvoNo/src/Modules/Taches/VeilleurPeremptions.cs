/*
 * Finds in-stock lots that are expired or expire before a threshold date, and turns them into one
 * grouped task signal. CompterAsync calls LireLotsAsync, keeps the expired and near-expiry counts
 * in two fields, and builds up to two text sections of examples. Signal later reads those fields
 * to choose the title and the priority. Signal must therefore run after CompterAsync on the same
 * instance, and Exemples joins the sections into the instruction text.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// « Un lot périmé ou proche de la péremption », tiré des lots : les lignes d'entrée encore en stock.
/// </summary>
public class VeilleurPeremptions : VeilleurGroupe
{
    /// <summary>
    /// Shared state written by CompterAsync and read by Signal.
    /// </summary>
    private int _perimes;
    private int _proches;

    public override string Type => "LotPeremptionProche";
    public override TimeSpan Cadence => TimeSpan.FromHours(1);

    protected override string CleGroupe => "peremptions";

    /// <summary>
    /// Lit le compte des lots périmés et proches de la péremption, la limite et quelques exemples de chaque.
    /// </summary>
    protected virtual async Task<LotsAPeremption> LireLotsAsync(AppDbContext db, TacheRoutageSet routage,
        DateTime maintenant, CancellationToken ct)
    {
        var aujourdhui = maintenant.Date;
        // A negative Seuil is clamped to zero, so the limit is never before today. With Seuil = 30
        // the limit is today plus 30 days; with Seuil = -5 it is today itself.
        var limite = aujourdhui.AddDays(Math.Max(0, routage.Seuil));

        // Le Stock donne la présence EN RAYON (Qte > 0) ; la ligne d'entrée porte la date, le lot et le
        // produit. Une date inconnue n'est pas un lot proche.
        var a_controler = db.Stock.AsNoTracking()
            .Where(s => s.Qte > 0)
            .Join(db.LigneEntrees.AsNoTracking()
                    .Where(l => l.Expiration != null && l.Expiration < limite),
                s => s.LigneEntreeSetId, l => l.Id,
                (s, l) => new { l.Expiration, l.Lot, Nom = l.Produit.NomCommercial, s.Qte });

        // Each stock row with Qte > 0 counts once, so the same entry line held in two stock rows
        // adds two.
        var total = await a_controler.CountAsync(ct);
        var lotsAPeremption = new LotsAPeremption { Limite = limite };
        // When nothing matches, the three remaining queries are skipped.
        if (total == 0) { return lotsAPeremption; }

        var perimes = await a_controler.CountAsync(x => x.Expiration < aujourdhui, ct);

        lotsAPeremption.Perimes = perimes;
        // The base query already drops null dates and dates at or after the limit. Every row not
        // expired is therefore near-expiry: 12 rows with 3 expired give 9 near.
        lotsAPeremption.Proches = total - perimes;
        // At most 10 examples, oldest expiration first, fetched before formatting because
        // ExempleLot runs in memory.
        lotsAPeremption.ExemplesPerimes = (await a_controler.Where(x => x.Expiration < aujourdhui)
                .OrderBy(x => x.Expiration).Take(10).ToListAsync(ct))
            .Select(x => ExempleLot(x.Nom, x.Lot, x.Expiration, x.Qte)).ToList();
        lotsAPeremption.ExemplesProches = (await a_controler
                .Where(x => x.Expiration >= aujourdhui)
                .OrderBy(x => x.Expiration).Take(10).ToListAsync(ct))
            .Select(x => ExempleLot(x.Nom, x.Lot, x.Expiration, x.Qte)).ToList();
        return lotsAPeremption;
    }

    /// <summary>Une ligne d'exemple : « Doliprane — lot L2086, exp. 10/2026 (2,5 boîtes) ».</summary>
    public static string ExempleLot(string? nom, string? lot, DateTime? expiration, decimal qte)
    {
        // French formatting with at most two decimals: 2.5 gives "2,5" and 3.00 gives "3".
        var q = qte.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"));
        // Plural only from 2 upward, so 1.5 stays "boîte".
        var unite = qte >= 2 ? "boîtes" : "boîte";
        return $"{nom} — lot {lot}, exp. {expiration:MM/yyyy} ({q} {unite})";
    }

    protected override async Task<(int, List<string>)> CompterAsync(AppDbContext db,
        TacheRoutageSet routage, DateTime maintenant, CancellationToken ct)
    {
        var lotsAPeremption = await LireLotsAsync(db, routage, maintenant, ct);
        _perimes = lotsAPeremption.Perimes;
        _proches = lotsAPeremption.Proches;

        var sections = new List<string>();
        if (lotsAPeremption.ExemplesPerimes.Count > 0)
        {
            sections.Add("PÉRIMÉS — à retirer aujourd'hui :" + Liste(lotsAPeremption.ExemplesPerimes, lotsAPeremption.Perimes));
        }

        if (lotsAPeremption.ExemplesProches.Count > 0)
        {
            sections.Add($"Expirent avant le {lotsAPeremption.Limite:dd/MM/yyyy} :" +
                         Liste(lotsAPeremption.ExemplesProches, lotsAPeremption.Proches));
        }

        // This sum equals the row count from LireLotsAsync.
        return (lotsAPeremption.Perimes + lotsAPeremption.Proches, sections);
    }

    protected override string Exemples(List<string> sections, int total) =>
        sections.Count > 0 ? "\n" + string.Join("\n", sections) : "";

    protected override SignalTache Signal(int n, string exemples, TacheRoutageSet routage, DateTime maintenant)
    {
        // Both counts positive give a combined title. Otherwise the title names whichever kind is
        // present.
        var titre = _perimes > 0 && _proches > 0
            ? "Retirer " + CompteRenduTaches.Pluriel(_perimes, "lot périmé", "lots périmés") + " et " +
              CompteRenduTaches.Pluriel(_proches, "lot proche de la péremption", "lots proches de la péremption")
            : _perimes > 0
                ? "Retirer du rayon " + CompteRenduTaches.Pluriel(_perimes, "lot périmé", "lots périmés")
                : "Retirer du rayon " + CompteRenduTaches.Pluriel(_proches, "lot proche de la péremption",
                    "lots proches de la péremption");
        return new SignalTache
        {
            Cle = CleGroupe,
            Titre = titre,
            Consigne = "Retirer ces lots du rayon, les retourner au fournisseur ou les sortir en périmés." +
                       exemples,
            ObjetType = "Ecran",
            ObjetId = "LotsProchePeremptionView",
            Priorite = _perimes > 0 ? PrioriteTache.Haute : PrioriteTache.Aucune,
            Compteur = n,
            Unite = "lots",
            Depuis = maintenant,
        };
    }
}
