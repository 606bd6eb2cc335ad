/*
 * Computes purchase statistics over a date range, opening a fresh EF Core context per call through
 * the injected factory and disposing it when the method ends. The journal total filters supplier
 * entries and credit notes on DateTime and nets them in memory. The three grouping queries filter
 * purchase facts on an integer yyyymmdd key, the form DateKey produces. Each grouping subtracts
 * the absolute value of credit-note rows, then sorts and labels the rows in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.RepartitionAchats
{
    //Categorie ProduitSet : « Medicament » | « Parapharmacie » | « Ingredient ».
    public class RepartitionAchatsRepository
    {
        private readonly Func<AppDbContext> _factory;

        public RepartitionAchatsRepository(Func<AppDbContext> dbContextFactory)
        {
            _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        /// <summary>
        /// Packs a date as yyyymmdd, e.g. year Y, month 3, day 7 gives Y*10000 + 300 + 7, so
        /// integer order matches date order and GetParMoisAsync can split the key back with /10000
        /// and /100 % 100.
        /// </summary>
        public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

        /// <summary>
        /// The three known category codes get display labels; a null, empty or blank value becomes
        /// "Inconnu", and any other value is returned unchanged.
        /// </summary>
        public static string LibelleType(string? categorie) => categorie switch
        {
            "Medicament" => "Médicament",
            "Parapharmacie" => "Parapharmacie",
            "Ingredient" => "Ingrédient préparation",
            _ => string.IsNullOrWhiteSpace(categorie) ? "Inconnu" : categorie!
        };

        //Net agrege en memoire.
        public async Task<decimal> GetTotalJournalAsync(DateTime du, DateTime au,
            CancellationToken ct = default)
        {
            // Half-open range: fin is midnight after au, so the whole last day is included
            // whatever time au carries, and rows stamped exactly at fin are excluded.
            var debut = du.Date; var fin = au.Date.AddDays(1);
            using var db = _factory();

            // Only the net total and the remise flag are fetched; the split and the sums happen in
            // memory.
            var entrees = await db.Set<EntreeFournisseurSet>()
                .AsNoTracking()
                .Where(e => e.DateEntree >= debut && e.DateEntree < fin)
                .Select(e => new { e.TotalNet, e.IsRemiseFinanciere })
                .ToListAsync(ct);

            List<decimal> avoirs = await db.Set<EntreeAvoirSet>()
                .AsNoTracking()
                .Where(e => e.DateEntree >= debut && e.DateEntree < fin)
                .Select(e => e.TotalNet)
                .ToListAsync(ct);

            // TotalNet des entrees hors remises financieres,
            // moins les remises financieres et les avoirs fournisseur en valeur absolue.
            decimal journal =
                  entrees.Where(a => !a.IsRemiseFinanciere).Sum(a => a.TotalNet)
                - entrees.Where(a =>  a.IsRemiseFinanciere).Sum(a =>  Math.Abs(a.TotalNet))
                - avoirs.Sum(Math.Abs);
            // Example: entries 1000 and 200, a remise stored as -50 and a credit note of 30 give
            // 1200 - 50 - 30 = 1120; Math.Abs makes the stored sign of remises and credit notes
            // irrelevant.
            return journal;
        }

        public async Task<List<AchatTypeRow>> GetParTypeAsync(int du, int au,
            CancellationToken ct = default)
        {
            // Net here is TotalNet minus TotalTva, so tax is excluded, unlike the supplier and
            // month queries. A credit note with TotalNet 120 and TotalTva 20 lowers Net by 100 and
            // Tva by 20, whatever its stored sign.
            using var db = _factory();

            // Categorie, HT/TVA/net/qte portes par les faits d'achat.
            var lignes = await db.FaitAchats.AsNoTracking()
                .Where(l => l.DateKey >= du && l.DateKey <= au)
                .GroupBy(l => l.CategorieProduit)
                .Select(g => new
                {
                    Categorie = g.Key,
                    Net = g.Sum(x => x.EstAvoir ? -Math.Abs(x.TotalNet - x.TotalTva) : x.TotalNet - x.TotalTva),
                    Tva = g.Sum(x => x.EstAvoir ? -Math.Abs(x.TotalTva) : x.TotalTva),
                    Qte = g.Sum(x => x.EstAvoir ? -Math.Abs(x.Qte) : x.Qte),
                })
                .ToListAsync(ct);

            // Sorting and LibelleType run client side, after grouping, so the label mapping never
            // has to translate to SQL.
            return lignes
                .OrderByDescending(r => r.Net)
                .Select(r => new AchatTypeRow
                {
                    Type = LibelleType(r.Categorie),
                    Net = r.Net, Tva = r.Tva, Qte = r.Qte,
                })
                .ToList();
        }

        public async Task<List<AchatFournisseurRow>> GetParFournisseurAsync(int du, int au,
            CancellationToken ct = default)
        {
            using var db = _factory();

            // TotalNet is summed as is here, tax included, with credit notes subtracted as
            // absolute values.
            var raw = await db.FaitAchats.AsNoTracking()
                .Where(e => e.DateKey >= du && e.DateKey <= au)
                .GroupBy(e => e.FournisseurId)
                .Select(g => new
                {
                    FournisseurId = g.Key,
                    Net = g.Sum(e => e.EstAvoir ? -Math.Abs(e.TotalNet) : e.TotalNet),
                    Qte = g.Sum(e => e.EstAvoir ? -Math.Abs(e.Qte) : e.Qte),
                })
                .ToListAsync(ct);

            // Resolution des noms en requete separee, indexee par id (jamais de nav property par entree).
            var fids = raw.Select(r => r.FournisseurId).Distinct().ToList();
            // Names come from one query over the distinct ids found; the Contains list becomes an
            // IN filter.
            var names = await db.Set<FournisseurSet>().AsNoTracking()
                .Where(f => fids.Contains(f.Id))
                .Select(f => new { f.Id, f.Nom })
                .ToListAsync(ct);
            var nameMap = names.ToDictionary(x => x.Id, x => x.Nom);

            int rang = 1;
            // rang increments inside Select while ToList enumerates the sorted rows, so ranks
            // start at 1 and follow descending net; tied nets still get consecutive ranks. A
            // supplier missing from the map or with a blank name shows "—".
            return raw.OrderByDescending(r => r.Net).Select(r => new AchatFournisseurRow
            {
                Rang = rang++,
                Fournisseur = nameMap.TryGetValue(r.FournisseurId, out var n) && !string.IsNullOrWhiteSpace(n) ? n! : "—",
                Net = r.Net, Qte = r.Qte,
            }).ToList();
        }

        public async Task<List<AchatMoisRow>> GetParMoisAsync(int du, int au,
            CancellationToken ct = default)
        {
            // Month comes from the key by integer arithmetic: yyyymmdd / 100 gives yyyymm, and %
            // 100 leaves mm.
            using var db = _factory();

            // Regroupement sur Annee/Mois natifs (int) ; libelle « MOIS / ANNEE » en memoire.
            var raw = await db.FaitAchats.AsNoTracking()
                .Where(e => e.DateKey >= du && e.DateKey <= au)
                .GroupBy(e => new { Annee = e.DateKey / 10000, Mois = e.DateKey / 100 % 100 })
                .Select(g => new
                {
                    g.Key.Annee,
                    g.Key.Mois,
                    Net = g.Sum(e => e.EstAvoir ? -Math.Abs(e.TotalNet) : e.TotalNet),
                })
                .ToListAsync(ct);

            // Tri chronologique cote client.
            return raw.OrderBy(r => r.Annee).ThenBy(r => r.Mois).Select(r => new AchatMoisRow
            {
                Annee = r.Annee,
                MoisNum = r.Mois,
                Mois = $"{MoisFr[r.Mois - 1]} / {r.Annee}",
                Net = r.Net,
            }).ToList();
        }

        /// <summary>
        /// Indexed by month minus 1; months from a valid key run 1 to 12, so the index stays within
        /// 0 to 11.
        /// </summary>
        private static readonly string[] MoisFr =
        {
            "JANVIER", "FÉVRIER", "MARS", "AVRIL", "MAI", "JUIN",
            "JUILLET", "AOÛT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DÉCEMBRE"
        };
    }
}
