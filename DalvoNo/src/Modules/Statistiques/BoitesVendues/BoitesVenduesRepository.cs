using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Infrastructure.Text;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.BoitesVendues
{
    /// <summary>
    /// Suivi des boîtes vendues. Lit les faits de vente (<c>FaitVentes</c>) et les montants de
    /// ticket (<c>Sorties</c>), puis les agrège par fournisseur, client, DCI, médicament et jour.
    ///
    /// <para><b>Une vente est un <i>ticket</i>, pas des boîtes.</b> On compte une vente par
    /// <see cref="LigneFait.SortieId"/>.</para>
    /// </summary>
    public class BoitesVenduesRepository(Func<DalvoNo.Models.AppDbContext> dbContextFactory)
    {
        private readonly Func<DalvoNo.Models.AppDbContext> _factory =
            dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

        /// <summary>
        /// Fixed French culture, so day and month names and the title-cased month labels do not
        /// follow the machine's culture.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

        // ── clés de date ──

        public static int DateKey(DateTime d) => (d.Year * 10000) + (d.Month * 100) + d.Day;

        /// <summary>
        /// Inverse of DateKey. The key must hold a valid calendar date, otherwise the DateTime
        /// constructor throws.
        /// </summary>
        public static DateTime DepuisDateKey(int key) => new(key / 10000, (key / 100) % 100, key % 100);

        /// <summary>Médicaments les plus vendus retenus dans le classement.</summary>
        public const int TopProduits = 2000;

        public const string LibelleSansFournisseur = "Sans fournisseur (inventaire, régularisation…)";
        public const string LibelleComptoir = "Comptoir (sans client)";

        public static string LibelleType(string categorie) => categorie switch
        {
            "Medicament" => "Médicament",
            "Parapharmacie" => "Parapharmacie",
            "Ingredient" => "Ingrédient",
            _ => "Non classé",
        };

        // ── périmètre ──

        /// <summary>Faits de la période, filtrés par client et canal.</summary>
        private static IQueryable<FaitVentes> PerimetreVente(DalvoNo.Models.AppDbContext ctx, FiltreBoites f)
        {
            var q = ctx.FaitVentes.AsNoTracking()
                .Where(x => x.DateKey >= f.DuKey && x.DateKey <= f.AuKey);
            // A null ClientId means no client filter. The value 0 is reserved for counter sales
            // and matches rows whose ClientId is null.
            if (f.ClientId is int cid)
            {
                // Client 0 = comptoir : ventes sans client.
                q = cid != 0
                    ? q.Where(x => x.ClientId == cid)
                    : q.Where(x => x.ClientId == null);
            }
            if (!string.IsNullOrEmpty(f.Canal))
                q = q.Where(x => x.Canal == f.Canal);
            return q;
        }

        /// <summary>Périmètre de vente restreint par fournisseur, catégorie et produits.</summary>
        private static IQueryable<FaitVentes> Perimetre(DalvoNo.Models.AppDbContext ctx, FiltreBoites f)
        {
            var q = PerimetreVente(ctx, f);
            // Same convention as clients: Guid.Empty selects rows with no supplier, and any other
            // value selects that supplier.
            if (f.FournisseurId is Guid fid)
            {
                q = fid != Guid.Empty
                    ? q.Where(x => x.FournisseurId == fid)
                    : q.Where(x => x.FournisseurId == null);
            }
            if (!string.IsNullOrEmpty(f.Categorie))
                q = q.Where(x => x.CategorieProduit == f.Categorie);
            if (f.ProduitIds is not null)
            {
                // Materialised once so the query provider receives a fixed list to translate into
                // a membership test.
                var ids = f.ProduitIds as List<Guid> ?? f.ProduitIds.ToList();
                q = q.Where(x => ids.Contains(x.ProduitId));
            }
            return q;
        }

        /// <summary>
        /// Prédicat en mémoire du filtre de ligne (fournisseur, catégorie, produits). Sans filtre
        /// de ligne, toutes les lignes sont retenues.
        /// </summary>
        public static Func<LigneFait, bool> PredicatLigne(FiltreBoites f)
        {
            // This predicate must stay equivalent to the filters in Perimetre. Calculer applies it
            // to lines that were already read.
            if (!f.FiltreLigne) return _ => true;

            // The HashSet gives constant-time lookups per line. A null set means no product
            // restriction, which is different from an empty set that rejects every line.
            var ids = f.ProduitIds is not null ? new HashSet<Guid>(f.ProduitIds) : null;
            var fid = f.FournisseurId;
            var cat = string.IsNullOrEmpty(f.Categorie) ? null : f.Categorie;
            return l =>
            {
                if (fid is Guid g)
                {
                    var ok = g != Guid.Empty ? l.FournisseurId == g : l.FournisseurId is null;
                    if (!ok) return false;
                }
                if (cat is not null && l.Categorie != cat) return false;
                return ids is null || ids.Contains(l.ProduitId);
            };
        }

        // ── lecture des faits ──

        /// <summary>
        /// Une ligne de fait ; une vente = un ticket = un <see cref="LigneFait.SortieId"/>.
        /// </summary>
        public sealed class LigneFait
        {
            public int SortieId { get; set; }
            public int DateKey { get; set; }
            public int? ClientId { get; set; }
            public Guid? FournisseurId { get; set; }
            public Guid ProduitId { get; set; }
            public int? DciId { get; set; }
            public string Categorie { get; set; }
            public decimal Quantite { get; set; }
            public decimal CA { get; set; }
            public decimal Cout { get; set; }
            public decimal Marge { get; set; }
            public decimal PartCaisse { get; set; }
        }

        public readonly record struct EnteteVente(decimal Versement, decimal MontantTpe);

        /// <summary>Charge les faits de la période et les montants de ticket, puis les projette et les nomme.</summary>
        public async Task<ResultatBoites> ChargerAsync(FiltreBoites f, int topProduits = TopProduits,
            CancellationToken ct = default)
        {
            using var ctx = _factory();
            // Long timeout: a wide period can cover a very large number of fact rows.
            ctx.Database.SetCommandTimeout(300);
            // With a line filter, every line of the tickets holding a retained line is read, so
            // Calculer has the whole ticket CA for the prorata and applies the filter itself.
            var tickets = Perimetre(ctx, f).Select(y => y.SortieId);
            var source = f.FiltreLigne
                ? PerimetreVente(ctx, f).Where(x => tickets.Contains(x.SortieId))
                : Perimetre(ctx, f);
            var lignes = await source
                .Select(x => new LigneFait
                {
                    SortieId = x.SortieId,
                    DateKey = x.DateKey,
                    ClientId = x.ClientId,
                    FournisseurId = x.FournisseurId,
                    ProduitId = x.ProduitId,
                    DciId = x.DCIId,
                    Categorie = x.CategorieProduit,
                    Quantite = x.Quantite,
                    CA = x.MontantNet,
                    Cout = x.CoutAchat,
                    Marge = x.Marge,
                    PartCaisse = x.PartCaisse,
                }).ToListAsync(ct);
            // Must run after the lines are read, because the SortieId range comes from them.
            var entetes = await LireEntetesAsync(ctx, lignes, ct);
            var res = Calculer(lignes, entetes, f, topProduits);
            // Naming runs after Calculer so that only the rows kept in each ranking are looked up.
            // For products that means the top entries only.
            await NommerAsync(res, ct);
            return res;
        }

        /// <summary>
        /// Montants de ticket (versement, part TPE) des <c>Sorties</c> couvertes par les lignes lues,
        /// en une seule requête bornée par MIN..MAX des identifiants.
        /// </summary>
        private static async Task<Dictionary<int, EnteteVente>> LireEntetesAsync(
            DalvoNo.Models.AppDbContext ctx, List<LigneFait> lignes, CancellationToken ct)
        {
            var res = new Dictionary<int, EnteteVente>();
            // With no lines there is no id range, and min/max would stay at their sentinels.
            if (lignes.Count == 0) return res;

            // The range MIN..MAX can include Sorties that no line refers to. Calculer only looks
            // up tickets present in its own lines, so those extra entries are never used.
            int min = int.MaxValue, max = int.MinValue;
            foreach (var l in lignes)
            {
                if (l.SortieId < min) min = l.SortieId;
                if (l.SortieId > max) max = l.SortieId;
            }

            var sql = @"SELECT ""Id"", COALESCE(""Versement"", 0) AS ""Versement"", COALESCE(""MontantTPE"", 0) AS ""MontantTpe""
                      FROM ""Sorties""
                      WHERE ""Id"" BETWEEN {0} AND {1} AND COALESCE(""Versement"", 0) <> 0";
            // The {0} and {1} placeholders are sent as parameters, not spliced into the SQL text.
            var abords = await ctx.Database.SqlQueryRaw<EnteteSql>(sql, min, max).ToListAsync(ct);
            foreach (var v in abords)
                res[v.Id] = new EnteteVente(v.Versement, v.MontantTpe);
            return res;
        }

        /// <summary>
        /// Column aliases in the SQL must match these property names exactly for SqlQueryRaw to map
        /// them.
        /// </summary>
        public sealed class EnteteSql
        {
            public int Id { get; set; }
            public decimal Versement { get; set; }
            public decimal MontantTpe { get; set; }
        }

        // ── totaux d'écran ──

        /// <summary>Totaux du périmètre filtré, calculés côté base en une requête.</summary>
        public async Task<TotauxBoites> GetTotauxAsync(FiltreBoites f, CancellationToken ct = default)
        {
            using var ctx = _factory();
            ctx.Database.SetCommandTimeout(300);
            // Grouping on a constant folds the whole scope into one row, so every total comes back
            // in a single round trip.
            var agr = await Perimetre(ctx, f)
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    Boites = g.Sum(x => x.Quantite),
                    CA = g.Sum(x => x.MontantNet),
                    Cout = g.Sum(x => x.CoutAchat),
                    Marge = g.Sum(x => x.Marge),
                    NbLignes = g.Count(),
                    NbVentes = g.Select(x => x.SortieId).Distinct().Count(),
                }).FirstOrDefaultAsync(ct);

            // No matching row means an empty scope; all totals stay at zero.
            if (agr is null) return new TotauxBoites();
            return new TotauxBoites
            {
                NbVentes = agr.NbVentes,
                NbLignes = agr.NbLignes,
                Boites = agr.Boites,
                CA = agr.CA,
                CoutAchat = agr.Cout,
                Benefice = agr.Marge,
            };
        }

        /// <summary>Accumulateur d'un seau (fournisseur, client, DCI, produit ou jour) ; les ventes
        /// y sont comptées par ticket distinct. <c>Categorie</c> est celle de la première ligne.</summary>
        private sealed class Acc
        {
            /// <summary>
            /// A set of ticket ids: a ticket with several lines in the same bucket counts as one
            /// sale.
            /// </summary>
            public readonly HashSet<int> Ventes = new();
            public decimal Boites, CA, Cout, Marge;
            /// <summary>
            /// Allocated only for buckets that report a product count (supplier, client, DCI). It
            /// stays null for product and day buckets, so Produits.Count is only read on the first
            /// three.
            /// </summary>
            public HashSet<Guid> Produits;
            /// <summary>
            /// Starts at 0. Ajouter raises it to the largest DateKey seen, which is the last
            /// purchase date shown for a client.
            /// </summary>
            public int DernierJour;
            public string Categorie;

            public Acc(bool compterProduits)
            {
                if (compterProduits) Produits = new HashSet<Guid>();
            }

            public void Ajouter(LigneFait l)
            {
                Boites += l.Quantite;
                CA += l.CA;
                Cout += l.Cout;
                Marge += l.Marge;
                Ventes.Add(l.SortieId);
                Produits?.Add(l.ProduitId);
                if (l.DateKey > DernierJour) DernierJour = l.DateKey;
                // First non-null category wins. Later lines of the same bucket do not change it.
                Categorie ??= l.Categorie;
            }

            public T Vers<T>(T r) where T : MesuresBoites
            {
                r.Boites = Boites;
                r.CA = CA;
                r.CoutAchat = Cout;
                r.Benefice = Marge;
                r.NbVentes = Ventes.Count;
                return r;
            }
        }

        private static Acc Seau<TKey>(Dictionary<TKey, Acc> d, TKey k, bool produits)
        {
            if (!d.TryGetValue(k, out var a))
                d[k] = a = new Acc(produits);
            return a;
        }

        /// <summary>
        /// Projette les faits en totaux et classements. Pur et synchrone : testable sans base.
        /// Avec un filtre de ligne, seules les lignes retenues comptent, et les montants de ticket
        /// (espèces/TPE) sont répartis au prorata du CA retenu dans le CA du ticket.
        /// </summary>
        public static ResultatBoites Calculer(IReadOnlyList<LigneFait> toutes,
            IReadOnlyDictionary<int, EnteteVente> entetes, FiltreBoites f, int topProduits = TopProduits)
        {
            // Without a line filter this predicate accepts every line, and the prorata bookkeeping
            // below is skipped.
            var predicat = PredicatLigne(f);
            var surligner = f.FiltreLigne;
            // CA de tout le ticket, base du prorata quand un filtre de ligne est actif.
            var caVente = surligner ? new Dictionary<int, decimal>() : null;

            var tot = new TotauxBoites();
            // Par vente : CA des lignes retenues, dernier jour, client.
            var parVente = new Dictionary<int, (decimal CA, int Jour, int Client)>();

            var parFour = new Dictionary<Guid, Acc>();
            var parClient = new Dictionary<int, Acc>();
            var parDci = new Dictionary<int, Acc>();
            var parProduit = new Dictionary<Guid, Acc>();
            var parJour = new Dictionary<int, Acc>();

            foreach (var l in toutes)
            {
                if (surligner)
                {
                    // Ticket CA is summed before the predicate, so it includes lines the filter
                    // rejects. That full sum is the denominator of the prorata.
                    caVente[l.SortieId] = caVente.GetValueOrDefault(l.SortieId) + l.CA;
                    if (!predicat(l)) continue;
                }

                tot.NbLignes++;
                tot.Boites += l.Quantite;
                tot.CA += l.CA;
                tot.CoutAchat += l.Cout;
                tot.Benefice += l.Marge;
                tot.PartCaisse += l.PartCaisse;
                if (l.Marge < 0)
                {
                    tot.NbLignesAPerte++;
                    tot.PerteLignes += l.Marge;
                }

                var v = parVente.GetValueOrDefault(l.SortieId);
                // Per ticket: CA of the retained lines, latest day, and the client of the last
                // line read (0 for the counter).
                parVente[l.SortieId] = (v.CA + l.CA, Math.Max(v.Jour, l.DateKey), l.ClientId ?? 0);

                // Missing keys fold into one bucket: Guid.Empty for no supplier and 0 for no
                // client or no DCI. The naming step gives these buckets their fixed labels.
                var fk = l.FournisseurId ?? Guid.Empty;
                Seau(parFour, fk, produits: true).Ajouter(l);
                Seau(parClient, l.ClientId ?? 0, produits: true).Ajouter(l);
                Seau(parDci, l.DciId ?? 0, produits: true).Ajouter(l);
                Seau(parProduit, l.ProduitId, produits: false).Ajouter(l);
                Seau(parJour, l.DateKey, produits: false).Ajouter(l);
            }

            tot.NbVentes = parVente.Count;
            tot.NbProduits = parProduit.Count;
            // Placeholder keys are excluded from the distinct counts of clients and suppliers.
            tot.NbClients = parClient.Keys.Count(k => k != 0);
            tot.NbFournisseurs = parFour.Keys.Count(k => k != Guid.Empty);

            // Espèces/TPE du ticket : la part TPE est bornée à [0 ; Versement], le reste est en espèces.
            var encJour = new Dictionary<int, (decimal Especes, decimal Tpe)>();
            var encClient = new Dictionary<int, (decimal Especes, decimal Tpe)>();
            // Only tickets that have at least one retained line reach this loop, so cash and card
            // are never counted for fully filtered-out tickets.
            foreach (var (sortieId, (ca, jour, client)) in parVente)
            {
                if (entetes is not null && entetes.TryGetValue(sortieId, out var enTete))
                {
                    // Card part clamped to [0, Versement]: with Versement 100 and MontantTpe 130
                    // it gives card 100 and cash 0; MontantTpe -5 gives card 0 and cash 100.
                    var tpe = enTete.Versement <= 0m ? 0m
                        : Math.Min(Math.Max(enTete.MontantTpe, 0m), enTete.Versement);
                    var especes = enTete.Versement - tpe;
                    if (surligner)
                    {
                        var caTicket = caVente.GetValueOrDefault(sortieId);
                        // A ticket with zero total CA has no share to apportion and is left out of
                        // cash and card.
                        if (caTicket == 0m) continue;
                        // Share of the ticket kept by the filter. For a ticket with CA 200 of
                        // which 50 is retained, fac is 0.25; a payment of 200 with card 80 then
                        // yields cash 30 and card 20.
                        var fac = ca / caTicket;
                        especes *= fac;
                        tpe *= fac;
                    }
                    tot.Especes += especes;
                    tot.Tpe += tpe;
                    // Cash and card are booked on the ticket's latest day and on its client, not
                    // per line.
                    var pj = encJour.GetValueOrDefault(jour);
                    encJour[jour] = (pj.Especes + especes, pj.Tpe + tpe);
                    var pc = encClient.GetValueOrDefault(client);
                    encClient[client] = (pc.Especes + especes, pc.Tpe + tpe);
                }
            }

            var r = new ResultatBoites { Totaux = tot };

            // Supplier, client and DCI rankings keep every bucket, so their shares add up to 100
            // across the whole list.
            r.Fournisseurs = Classer(parFour.Select(kv => kv.Value.Vers(new BoitesFournisseurRow
            {
                FournisseurId = kv.Key,
                NbProduits = kv.Value.Produits.Count,
            })).ToList());
            r.Clients = Classer(parClient.Select(kv => kv.Value.Vers(new BoitesClientRow
            {
                ClientId = kv.Key,
                NbProduits = kv.Value.Produits.Count,
                DernierAchat = DepuisDateKey(kv.Value.DernierJour),
            })).Select(x =>
            {
                // Espèces/TPE ventilés au ticket, rattachés au client de la vente.
                if (encClient.TryGetValue(x.ClientId, out var enc))
                {
                    x.Especes = enc.Especes;
                    x.Tpe = enc.Tpe;
                }
                return x;
            }).ToList());
            r.Dcis = Classer(parDci.Select(kv => kv.Value.Vers(new BoitesDciRow
            {
                DciId = kv.Key,
                NbProduits = kv.Value.Produits.Count,
            })).ToList());
            // The top N is chosen by boxes sold, then CA. Classer then re-sorts those N by CA, so
            // the displayed rank order differs from the selection order.
            r.Produits = Classer(parProduit
                .Select(kv => kv.Value.Vers(new BoitesProduitRow { ProduitId = kv.Key, Type = LibelleType(kv.Value.Categorie) }))
                .OrderByDescending(p => p.Boites)
                .ThenByDescending(p => p.CA)
                .Take(topProduits)
                .ToList());
            // Tells the page that products beyond the top N were dropped.
            r.ProduitsTronques = parProduit.Count > r.Produits.Count;
            // Shares are recomputed on the scope totals. Otherwise Classer would compute them over
            // the truncated list only, and they would add up to 100 even when products were
            // dropped.
            RecalerParts(r.Produits, tot);

            // Days come out in ascending key order, which is date order, ready for Regrouper.
            r.Jours = parJour.OrderBy(kv => kv.Key).Select(kv =>
            {
                var a = kv.Value;
                var j = new BoitesJourBrut
                {
                    DateKey = kv.Key,
                    Boites = a.Boites,
                    CA = a.CA,
                    CoutAchat = a.Cout,
                    Benefice = a.Marge,
                    NbVentes = a.Ventes.Count,
                };
                // Days without any payment-bearing ticket keep zero cash and card.
                if (encJour.TryGetValue(kv.Key, out var enc)) { j.Especes = enc.Especes; j.Tpe = enc.Tpe; }
                return j;
            }).ToList();

            return r;
        }

        /// <summary>
        /// Trie un classement par CA décroissant puis nombre de boîtes décroissant, calcule les parts
        /// de CA et de boîtes sur le classement et numérote les rangs.
        /// </summary>
        public static List<T> Classer<T>(List<T> rows) where T : MesuresBoites
        {
            var totCa = rows.Sum(r => r.CA);
            var totBo = rows.Sum(r => r.Boites);

            var triees = rows
                .OrderByDescending(r => r.CA)
                .ThenByDescending(r => r.Boites)
                .ToList();

            var rang = 0;
            foreach (var r in triees)
            {
                // A zero total gives a zero share instead of a division by zero.
                r.PartCA = totCa == 0 ? 0 : (double)(r.CA / totCa * 100m);
                r.PartBoites = totBo == 0 ? 0 : (double)(r.Boites / totBo * 100m);
                if (r is BoitesFournisseurRow f) f.Rang = ++rang;
                else if (r is BoitesClientRow c) c.Rang = ++rang;
                else if (r is BoitesProduitRow p) p.Rang = ++rang;
                else if (r is BoitesDciRow d) d.Rang = ++rang;
            }
            return triees;
        }

        /// <summary>Recalcule les parts de chaque ligne sur les totaux du périmètre.</summary>
        public static void RecalerParts<T>(IEnumerable<T> rows, TotauxBoites totaux) where T : MesuresBoites
        {
            foreach (var r in rows)
            {
                r.PartCA = totaux.CA == 0 ? 0 : (double)(r.CA / totaux.CA * 100m);
                r.PartBoites = totaux.Boites == 0 ? 0 : (double)(r.Boites / totaux.Boites * 100m);
            }
        }

        public static List<BoitesPeriodeRow> Regrouper(IEnumerable<BoitesJourBrut> jours, GranulariteBoites pas)
        {
            // Sorted by period start, so the chart periods come out chronologically whatever the
            // input order.
            var seaux = new SortedDictionary<DateTime, BoitesPeriodeRow>();
            foreach (var j in jours)
            {
                var d = DepuisDateKey(j.DateKey);
                var debut = pas switch
                {
                    GranulariteBoites.Jour => d,
                    // Lundi comme début de semaine.
                    GranulariteBoites.Semaine => d.AddDays(-(((int)d.DayOfWeek + 6) % 7)),
                    GranulariteBoites.Mois => new DateTime(d.Year, d.Month, 1),
                    _ => new DateTime(d.Year, 1, 1),
                };
                if (!seaux.TryGetValue(debut, out var s))
                {
                    s = new BoitesPeriodeRow { Debut = debut, Periode = Libeller(debut, pas) };
                    seaux[debut] = s;
                }
                s.Boites += j.Boites;
                s.CA += j.CA;
                s.CoutAchat += j.CoutAchat;
                s.Benefice += j.Benefice;
                // NbVentes is summed per day. A ticket whose lines fall on several days is counted
                // on each of those days.
                s.NbVentes += j.NbVentes;
                s.Especes += j.Especes;
                s.Tpe += j.Tpe;
            }

            var liste = seaux.Values.ToList();
            var totCa = liste.Sum(r => r.CA);
            var totBo = liste.Sum(r => r.Boites);
            foreach (var r in liste)
            {
                r.PartCA = totCa == 0 ? 0 : (double)(r.CA / totCa * 100m);
                r.PartBoites = totBo == 0 ? 0 : (double)(r.Boites / totBo * 100m);
            }
            return liste;
        }

        // ── axe du graphique ──

        public static string Libeller(DateTime debut, GranulariteBoites pas) => pas switch
        {
            GranulariteBoites.Jour => debut.ToString("ddd dd/MM/yyyy", Fr),
            GranulariteBoites.Semaine => "Semaine du " + debut.ToString("dd/MM/yyyy", Fr),
            GranulariteBoites.Mois => Fr.TextInfo.ToTitleCase(debut.ToString("MMMM yyyy", Fr)),
            _ => debut.Year.ToString(Fr),
        };

        /// <summary>
        /// Granularité du graphique quand l'utilisateur ne l'a pas imposée, d'après la durée de la
        /// période : jour jusqu'à deux mois, année au-delà de six ans, mois entre les deux.
        /// </summary>
        public static GranulariteBoites PasParDefaut(DateTime du, DateTime au)
        {
            // Inclusive day count: the same start and end date gives 1.
            var jours = (au.Date - du.Date).Days + 1;
            if (jours <= 62) return GranulariteBoites.Jour;       // ≤ 2 mois : jour par jour
            // 730 * 3 = 2190 days. A span between 63 and 2190 days is shown month by month; there
            // is no automatic weekly step.
            if (jours > 730 * 3) return GranulariteBoites.Annee;  // > 6 ans
            return GranulariteBoites.Mois;
        }

        // ── comparaison ──

        /// <summary>
        /// Période de référence d'après le mode : la précédente est de durée égale juste avant ;
        /// l'année précédente est la même étendue un an plus tôt. Pure, pour les tests.
        /// </summary>
        public static (DateTime Du, DateTime Au)? PeriodeComparaison(DateTime du, DateTime au,
            ModeComparaison mode)
        {
            du = du.Date;
            au = au.Date;
            // Reversed bounds are swapped so the duration is never negative.
            if (au < du) (du, au) = (au, du);

            switch (mode)
            {
                case ModeComparaison.PeriodePrecedente:
                    var duree = (au - du).Days + 1;
                    // The previous period has the same inclusive length and ends the day before:
                    // 10 days starting on day 11 of a month give the 10 days ending on day 10.
                    return (du.AddDays(-duree), du.AddDays(-1));
                case ModeComparaison.AnneePrecedente:
                    // AddYears keeps the day of month where it can. On 29 February it falls back
                    // to the 28th, so the two spans can differ by one day.
                    return (du.AddYears(-1), au.AddYears(-1));
                default:
                    return null;
            }
        }

        // ── libellés ──

        /// <summary>
        /// Nomme fournisseurs, clients, DCI et médicaments des classements ; chaque liste est lue
        /// dans sa propre connexion, en parallèle.
        /// </summary>
        private async Task NommerAsync(ResultatBoites res, CancellationToken ct)
        {
            var fids = res.Fournisseurs.Where(r => r.FournisseurId != Guid.Empty).Select(r => r.FournisseurId).ToList();
            var cids = res.Clients.Where(r => r.ClientId != 0).Select(r => r.ClientId).ToList();
            var dids = res.Dcis.Where(r => r.DciId != 0).Select(r => r.DciId).ToList();
            var pids = res.Produits.Select(r => r.ProduitId).ToList();

            // Each lookup opens its own context, because the four lookups run concurrently and one
            // DbContext cannot serve parallel queries. Empty key lists skip the database
            // altogether.
            async Task<Dictionary<TK, string>> Lire<TK>(List<TK> cles, Func<DalvoNo.Models.AppDbContext, Task<Dictionary<TK, string>>> q)
            {
                if (cles.Count == 0) return new Dictionary<TK, string>();
                using var ctx = _factory();
                return await q(ctx);
            }

            var fT = Lire(fids, ctx => ctx.Fournisseurs.AsNoTracking().Where(x => fids.Contains(x.Id)).Select(x => new { x.Id, x.Nom }).ToDictionaryAsync(x => x.Id, x => x.Nom, ct));
            // The client name is built in memory because NomClient cannot be translated to SQL.
            var cT = Lire(cids, async ctx =>
                (await ctx.Clients.AsNoTracking().Where(c => cids.Contains(c.Id))
                    .Select(c => new { c.Id, c.Nom, c.Prenom }).ToListAsync(ct))
                    .ToDictionary(c => c.Id, c => NomClient(c.Nom, c.Prenom)));
            var dT = Lire(dids, ctx => ctx.DCIs.AsNoTracking().Where(d => dids.Contains(d.Id)).Select(d => new { d.Id, d.Nom }).ToDictionaryAsync(d => d.Id, d => d.Nom, ct));
            var pT = Lire(pids, ctx => ctx.DimProduits.AsNoTracking().Where(p => pids.Contains(p.ProduitId)).Select(p => new { p.ProduitId, p.NomCommercial }).ToDictionaryAsync(p => p.ProduitId, x => x.NomCommercial, ct));
            // Results are read only after all four lookups have completed, so .Result does not
            // block here.
            await Task.WhenAll(fT, cT, dT, pT);

            var nomsF = fT.Result; var nomsC = cT.Result; var nomsD = dT.Result; var nomsP = pT.Result;
            foreach (var r in res.Fournisseurs)
                r.Fournisseur = r.FournisseurId == Guid.Empty ? LibelleSansFournisseur
                    : nomsF.TryGetValue(r.FournisseurId, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : "Fournisseur supprimé";
            foreach (var r in res.Clients)
                r.Client = r.ClientId == 0 ? LibelleComptoir
                    : nomsC.TryGetValue(r.ClientId, out var n) && !string.IsNullOrWhiteSpace(n) ? n : $"Client supprimé (#{r.ClientId})";
            foreach (var r in res.Dcis)
                r.Dci = r.DciId == 0 ? "Sans DCI (parapharmacie, ingrédient…)"
                    : nomsD.TryGetValue(r.DciId, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : $"DCI #{r.DciId}";
            foreach (var r in res.Produits)
                r.Produit = nomsP.TryGetValue(r.ProduitId, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : "Produit inconnu";
        }

        /// <summary>
        /// Blank parts are dropped and the rest are trimmed, so a client with no first name yields
        /// just the last name without a trailing space.
        /// </summary>
        internal static string NomClient(string nom, string prenom) =>
            string.Join(" ", new[] { nom, prenom }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

        /// <summary>
        /// Fournisseurs (hors corbeille) pour le filtre, triés par libellé.
        /// </summary>
        public async Task<List<(Guid Id, string Nom)>> ListerFournisseursAsync(CancellationToken ct = default)
        {
            using var ctx = _factory();
            return (await ctx.Fournisseurs.AsNoTracking()
                    .Where(x => !x.IsDeleted)
                    .Select(x => new { x.Id, x.Nom })
                    .ToListAsync(ct))
                .Where(r => !string.IsNullOrWhiteSpace(r.Nom))
                .OrderBy(r => r.Nom, StringComparer.CurrentCultureIgnoreCase)
                .Select(r => (r.Id, r.Nom.Trim()))
                .ToList();
        }

        /// <summary>
        /// Clients pour le filtre, triés par nom.
        /// </summary>
        public async Task<List<(int Id, string Nom)>> ListerClientsAsync(CancellationToken ct = default)
        {
            using var ctx = _factory();
            return (await ctx.Clients.AsNoTracking()
                    .Select(c => new { c.Id, c.Nom, c.Prenom })
                    .ToListAsync(ct))
                .Select(r => (r.Id, Nom: NomClient(r.Nom, r.Prenom)))
                .Where(r => !string.IsNullOrWhiteSpace(r.Nom))
                .OrderBy(r => r.Nom, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // ── identification du produit ──

        private sealed record EntreeCatalogue(Guid ProduitId, string Nom, string Dci);
        /// <summary>
        /// Static: the cache is shared by every repository instance and every context factory.
        /// </summary>
        private static List<EntreeCatalogue> _catalogue;
        private static DateTime _catalogueLu;
        private static readonly SemaphoreSlim VerrouCatalogue = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan DureeCatalogue = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Catalogue des produits : nom + code-barres et DCI normalisés, mis en cache 10 minutes —
        /// le relire à chaque frappe coûterait un aller-retour en base.
        /// </summary>
        private async Task<List<EntreeCatalogue>> CatalogueAsync(CancellationToken ct)
        {
            var mem = _catalogue;
            // Fast path without the lock: a fresh cache is returned directly.
            if (mem is not null && DateTime.UtcNow - _catalogueLu < DureeCatalogue) return mem;

            // Only one caller reloads at a time. Others wait and then reuse what it loaded.
            await VerrouCatalogue.WaitAsync(ct);
            try
            {
                // Vérification après verrou : la frappe suivante attend puis reprend le cache.
                if (_catalogue is not null && DateTime.UtcNow - _catalogueLu < DureeCatalogue)
                    return _catalogue;

                using var ctx = _factory();
                var brut = await ctx.DimProduits.AsNoTracking()
                    .Select(p => new { p.ProduitId, p.NomCommercial, p.CodeBarre, p.DCIId })
                    .ToListAsync(ct);
                var dcis = await ctx.DCIs.AsNoTracking()
                    .Select(d => new { d.Id, d.Nom })
                    .ToDictionaryAsync(d => d.Id, d => d.Nom, ct);

                _catalogue = brut.Select(p => new EntreeCatalogue(
                    p.ProduitId,
                    Normaliser(p.NomCommercial) + " " + Normaliser(p.CodeBarre),
                    p.DCIId is int d && dcis.TryGetValue(d, out var n) ? Normaliser(n) : string.Empty))
                    .ToList();
                // The timestamp is set only after a successful load, so a failed or cancelled
                // reload leaves the previous cache state unchanged.
                _catalogueLu = DateTime.UtcNow;
                return _catalogue;
            }
            finally { VerrouCatalogue.Release(); }
        }

        /// <summary>
        /// Identifie les produits correspondant à une saisie. <c>null</c> = pas de recherche active ;
        /// liste vide = recherche active mais aucun produit — la page doit alors ne rien afficher,
        /// pas afficher toute la période.
        /// </summary>
        public async Task<IReadOnlyCollection<Guid>> RechercherProduitsAsync(
            string saisie, ModeRecherche mode, CancellationToken ct = default)
        {
            var jetons = Jetons(saisie);
            // Blank or whitespace-only input means no active search, which is reported as null
            // rather than an empty list.
            if (jetons.Length == 0) return null;
            var catalogue = await CatalogueAsync(ct);
            return Filtrer(catalogue.Select(e => (e.ProduitId, e.Nom, e.Dci)), jetons, mode);
        }

        /// <summary>
        /// Sélection pure sur catalogue normalisé — testable sans base. Par défaut le nom et le DCI
        /// sont concaténés : un jeton peut viser l'un ou l'autre. En mode nom seul, le DCI est
        /// ignoré ; en mode DCI, le nom l'est. Tous les jetons doivent être présents.
        /// </summary>
        public static List<Guid> Filtrer(IEnumerable<(Guid ProduitId, string Nom, string Dci)> catalogue,
            string[] jetons, ModeRecherche mode) =>
            catalogue.Where(e =>
                mode switch
                {
                    ModeRecherche.Nom => Contient(e.Nom, jetons),
                    ModeRecherche.Dci => Contient(e.Dci, jetons),
                    _ => Contient(e.Nom + " " + e.Dci, jetons),
                }
            ).Select(e => e.ProduitId).ToList();

        private static bool Contient(string botte, string[] jetons) =>
            !string.IsNullOrEmpty(botte) && jetons.All(j => botte.Contains(j, StringComparison.Ordinal));

        public static string[] Jetons(string saisie) =>
            string.IsNullOrWhiteSpace(saisie) ? Array.Empty<string>()
                : Normaliser(saisie).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        public static string Normaliser(string texte) =>
            string.IsNullOrEmpty(texte) ? string.Empty : TextNormalizer.StripDiacritics(texte).ToUpperInvariant();
    }
}
