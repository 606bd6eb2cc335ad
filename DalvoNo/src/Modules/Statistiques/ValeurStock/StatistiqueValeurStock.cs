/*
 * Values current stock and turns the result into findings and advice. GetValeurAsync reads every
 * stock line with a positive quantity, joined to its entry line for prices. It values each line
 * four ways: sale price with tax, sale price without tax, purchase price without tax and purchase
 * price with tax. It also splits each total by category, using id sets taken from the medicament,
 * parapharmacie and ingredient tables. ValeurStockSynthese.Construire takes those four dimensions
 * and the distinct product count and feeds a SyntheseBuilder. It finds each dimension by its
 * title, so the titles in both classes must stay identical.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.ValeurStock
{
    // Repository de l'écran « Valeur du stock ».
    public class ValeurStockRepository
    {
        /// <summary>
        /// Called once per GetValeurAsync call. The context it returns is disposed when that call
        /// ends, so no context is shared between calls.
        /// </summary>
        private readonly Func<AppDbContext> _factory;

        public ValeurStockRepository(Func<AppDbContext> dbContextFactory)
        {
            // Fails at construction rather than on the first query when no factory is supplied.
            _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        // Calcule les 4 dimensions de valorisation du stock.
        public async Task<(List<ValeurStockDimension> Dimensions, int NbReferences)> GetValeurAsync(CancellationToken ct = default)
        {
            using AppDbContext db = _factory();

            // (Qte, produit, prix HT, prix d'achat TTC, prix de vente TTC, TVA) projeté côté SQL.
            var lignes = await
                (from s in db.Stock.AsNoTracking()
                 where s.Qte > 0m
                 join l in db.LigneEntrees.AsNoTracking() on s.LigneEntreeSetId equals l.Id
                 select new { s.Qte, l.ProduitId, l.PrixHt, l.PrixAchatTtc, l.PrixVente, l.Tva }).ToListAsync(ct);

            // Snapshot des ids des référentiels (non trackés).
            List<Guid> medicaments = await db.SPMedicaments.AsNoTracking().Select(m => m.Id).ToListAsync(ct);
            // Hash sets keep each per-line category lookup cheap. An id present in several sets is
            // classed as medicament first, then parapharmacie, then ingredient, following the
            // order in Ajouter.
            var medSet = medicaments.ToHashSet();
            List<Guid> parapharmacies = await db.Parapharmacies.AsNoTracking().Select(p => p.Id).ToListAsync(ct);
            var parSet = parapharmacies.ToHashSet();
            List<Guid> ingredients = await db.IngredientPreparations.AsNoTracking().Select(i => i.Id).ToListAsync(ct);
            var ingSet = ingredients.ToHashSet();

            // These titles are the only link to ValeurStockSynthese, which looks them up
            // case-insensitively. Renaming one here without changing its constants silently
            // disables every check on that dimension.
            ValeurStockDimension pvTtc = new() { Titre = "Prix de vente TTC" };
            ValeurStockDimension pvHt = new() { Titre = "Prix de vente HT" };
            ValeurStockDimension paHt = new() { Titre = "Prix d'achat HT" };
            ValeurStockDimension paTtc = new() { Titre = "Prix d'achat TTC" };

            // Le prix de vente est TTC pour toutes les catégories :
            // seule la parapharmacie porte une TVA, retirée ici pour obtenir le HT.
            decimal tvaPara = Configurations.Parametres.Services.ParametresCache.Current.TauxTvaParapharmacie;

            // Example: Qte 3, PrixVente 120, a parapharmacie product and a cached rate of 0.2 give
            // PV TTC 360 and PV HT 360 / 1.2 = 300. The same line for a medicament keeps PV HT at
            // 360.
            foreach (var l in lignes)
            {
                decimal montantPvTtc = l.Qte * l.PrixVente;
                // Only parapharmacie products get a rate. If the cached rate is zero or negative,
                // the next line leaves the HT value equal to the TTC value and avoids dividing by
                // 1 + rate.
                decimal tauxTva = parSet.Contains(l.ProduitId) ? tvaPara : 0m;
                decimal montantPvHt = tauxTva > 0m ? montantPvTtc / (1 + tauxTva) : montantPvTtc;
                decimal montantPaHt = l.Qte * l.PrixHt;
                decimal montantPaTtc = l.Qte * l.PrixAchatTtc;

                // The local function captures the current line. A product found in none of the
                // three sets adds to Total only, which produces the "autres" remainder computed by
                // Construire.
                void Ajouter(ValeurStockDimension dim, decimal valeur)
                {
                    dim.Total += valeur;
                    if (medSet.Contains(l.ProduitId)) dim.Medicament += valeur;
                    else if (parSet.Contains(l.ProduitId)) dim.Parapharmacie += valeur;
                    else if (ingSet.Contains(l.ProduitId)) dim.Ingredients += valeur;
                }

                Ajouter(pvTtc, montantPvTtc);
                Ajouter(pvHt, montantPvHt);
                Ajouter(paHt, montantPaHt);
                Ajouter(paTtc, montantPaTtc);
            }

            // A product with several lots in stock counts once. The result is zero when no line
            // has a positive quantity.
            int nb = lignes.Select(l => l.ProduitId).Distinct().Count();
            return (new List<ValeurStockDimension> { pvTtc, pvHt, paHt, paTtc }, nb);
        }
    }
}

namespace DalvoNo.Modules.Statistiques.ValeurStock
{
    // Synthèse de la valeur du stock : état général du capital immobilisé + conseils.
    public static class ValeurStockSynthese
    {
        // Marge latente (vente HT prévue) jugée faible / saine, en % du prix d'achat HT.
        public const double MargeLatenteFaible = 15.0;
        /// <summary>
        /// A margin from 15 up to, but not including, 20 triggers neither threshold and gets a
        /// neutral information line.
        /// </summary>
        public const double MargeLatenteSaine = 20.0;
        // Part de produits non classés (ni médicament, ni parapharmacie, ni ingrédient) jugée notable.
        public const double PartNonClasseeSignificative = 1.0;
        // Part de la parapharmacie au-delà de laquelle elle vaut un passage dans l'analyse dormants.
        public const double PartParapharmacieForte = 40.0;

        /// <summary>
        /// These must match the titles set in GetValeurAsync, or Dim returns null.
        /// </summary>
        private const string TitrePvTtc = "Prix de vente TTC";
        private const string TitrePvHt = "Prix de vente HT";
        private const string TitrePaHt = "Prix d'achat HT";
        private const string TitrePaTtc = "Prix d'achat TTC";

        // nbReferences : nombre de produits distincts en stock à qte > 0.
        public static DalvoNo.Modules.Statistiques.Synthese.SyntheseResultat Construire(
            IReadOnlyList<ValeurStockDimension> dimensions, int nbReferences)
        {
            DalvoNo.Modules.Statistiques.Synthese.SyntheseBuilder b = new();
            // A null list becomes empty. All then returns true on it, so the method ends with the
            // "no stock" message.
            dimensions = dimensions ?? new List<ValeurStockDimension>();

            // Identification des dimensions par leur titre (fixé dans ValeurStockRepository.GetValeurAsync).
            ValeurStockDimension Dim(string titre)
                => dimensions.FirstOrDefault(d => string.Equals(d.Titre, titre, StringComparison.OrdinalIgnoreCase));

            // A dimension missing from the list yields null. Each later step checks for null and
            // skips the dimensions it needs.
            ValeurStockDimension? pvTtc = Dim(TitrePvTtc);
            ValeurStockDimension? pvHt = Dim(TitrePvHt);
            ValeurStockDimension? paHt = Dim(TitrePaHt);
            ValeurStockDimension? paTtc = Dim(TitrePaTtc);

            // Stops early so that no percentage is computed on a zero total.
            if (nbReferences == 0 || dimensions.All(d => d.Total == 0m))
            {
                b.Info("Aucun produit en stock : la valeur du stock est nulle.");
                return b.Construire();
            }

            // Reports the distinct product count passed in by the caller.
            b.Donnee("Références en stock", DalvoNo.Modules.Statistiques.Synthese.Fmt.N(nbReferences));

            // Total de chaque dimension avec sa répartition médicament / parapharmacie / ingrédient.
            foreach (ValeurStockDimension d in dimensions)
            {
                // Any value outside the three categories shows only in the total, not in the
                // breakdown.
                b.Donnee("Valeur du stock — " + d.Titre,
                    $"{DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(d.Total)} (médicament {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(d.Medicament)}, parapharmacie {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(d.Parapharmacie)}, ingrédients {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(d.Ingredients)})");
            }

            // 1) Marge latente : écart entre prix d'achat HT et prix de vente HT.
            if (pvHt != null && paHt != null)
            {
                // A zero purchase total next to a positive sale total points to missing purchase
                // prices. The margin is then not computed, so there is no division by a zero base.
                if (paHt.Total <= 0m && pvHt.Total > 0m)
                {
                    b.Attention("Le stock n'a pas de valeur au prix d'achat HT alors qu'il vaut " +
                        $"{DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(pvHt.Total)} au prix de vente HT : les prix d'achat des lots ne sont pas renseignés.")
                      .Recommander("Compléter le prix d'achat HT des lots (entrées, inventaire) : sans lui, la valeur du stock et les marges sont fausses.", false);
                }
                else if (paHt.Total > 0m)
                {
                    // Example: PV HT 12 000 and PA HT 10 000 give a margin of 2 000. Fmt.Part of 2
                    // 000 over 10 000 is then compared with MargeLatenteFaible and
                    // MargeLatenteSaine.
                    decimal margeLatente = pvHt.Total - paHt.Total;
                    double margePct = DalvoNo.Modules.Statistiques.Synthese.Fmt.Part(margeLatente, paHt.Total);
                    b.Donnee("Marge latente HT (PV HT − PA HT)",
                        $"{DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(margeLatente)}, {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(margePct)} du prix d'achat");

                    // A negative margin is tested first, so the percentage thresholds only ever
                    // classify margins of zero or more.
                    if (margeLatente < 0)
                        b.Alerte($"Le stock vaut moins à la vente HT ({DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(pvHt.Total)}) qu'à " +
                            $"l'achat HT ({DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(paHt.Total)}) : {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(-margeLatente)} de perte si tout était vendu.")
                          .Recommander("Contrôler les prix de vente et les prix d'achat HT saisis sur les dernières entrées : des lots sont valorisés au-dessus de leur prix de vente.", true);
                    else if (margePct < MargeLatenteFaible)
                        b.Attention($"Marge latente faible : le stock vendu au prix affiché rapporterait {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(margeLatente)}, soit {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(margePct)} de son prix d'achat HT.")
                          .Recommander("Comparer les prix de vente de la parapharmacie aux prix d'achat récents et renégocier les remises avec les fournisseurs.", false);
                    else if (margePct >= MargeLatenteSaine)
                        b.Positif($"Marge latente saine : le stock vendu au prix affiché rapporterait {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(margeLatente)}, soit {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(margePct)} de son prix d'achat HT.");
                    else
                        b.Info($"Le stock vendu au prix affiché rapporterait {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(margeLatente)}, soit {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(margePct)} de son prix d'achat HT.");
                }
            }

            // 2) Contrôle des valorisations par catégorie : au prix de vente HT, aucune
            // catégorie ne doit valoir moins qu'au prix d'achat HT.
            if (pvHt != null && paHt != null)
            {
                // Lists each category whose purchase value is positive but whose sale value is
                // lower.
                List<string> lesDeux = new();
                if (paHt.Medicament > 0m && pvHt.Medicament < paHt.Medicament) lesDeux.Add("médicament");
                if (paHt.Parapharmacie > 0m && pvHt.Parapharmacie < paHt.Parapharmacie) lesDeux.Add("parapharmacie");
                if (paHt.Ingredients > 0m && pvHt.Ingredients < paHt.Ingredients) lesDeux.Add("ingrédients");

                // When the whole stock already sells at a loss, step 1 has raised the alert. The
                // per-category alert is suppressed so the same loss is not reported twice.
                bool pertePvHtTotale = pvHt.Total < paHt.Total;
                if (lesDeux.Count > 0 && !pertePvHtTotale)
                {
                    b.Alerte($"En {DalvoNo.Modules.Statistiques.Synthese.Fmt.Liste(lesDeux, 5)}, le stock vaut moins au prix de vente HT qu'au prix d'achat HT.")
                     .Recommander($"Reprendre les prix de vente et d'achat des lots de {DalvoNo.Modules.Statistiques.Synthese.Fmt.Liste(lesDeux, 5)}  : ces lots se vendraient à perte.", true);
                }
            }

            // 3) Ventilation : au prix d'achat HT (capital immobilisé réel) s'il est renseigné,
            // sinon au prix de vente TTC.
            ValeurStockDimension? dimVentil = (paHt != null && paHt.Total > 0m) ? paHt : pvTtc;
            // The breakdown uses PA HT when it is positive, otherwise PV TTC. If both are missing
            // or zero, no breakdown is produced.
            if (dimVentil != null && dimVentil.Total > 0m)
            {
                double medPct = DalvoNo.Modules.Statistiques.Synthese.Fmt.Part(dimVentil.Medicament, dimVentil.Total);
                double parPct = DalvoNo.Modules.Statistiques.Synthese.Fmt.Part(dimVentil.Parapharmacie, dimVentil.Total);
                double ingPct = DalvoNo.Modules.Statistiques.Synthese.Fmt.Part(dimVentil.Ingredients, dimVentil.Total);
                // The remainder comes from products in none of the three sets; Ajouter added them
                // to Total only.
                decimal autres = dimVentil.Total - dimVentil.Medicament - dimVentil.Parapharmacie - dimVentil.Ingredients;
                double autresPct = DalvoNo.Modules.Statistiques.Synthese.Fmt.Part(autres, dimVentil.Total);

                // Comparing references shows which of the two bases was chosen, so the message
                // names it correctly.
                string baseVentil = ReferenceEquals(dimVentil, paHt) ? "prix d'achat HT" : "prix de vente TTC";
                b.Info($"Au {baseVentil}, le stock se répartit en médicaments {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(medPct)}, parapharmacie {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(parPct)}" +
                    (dimVentil.Ingredients > 0m ? $" et ingrédients {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(ingPct)}." : "."));

                // Parapharmacie at 40 or more triggers advice pointing to the dormant-stock
                // analysis.
                if (parPct >= PartParapharmacieForte)
                    b.Info($"La parapharmacie immobilise {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(dimVentil.Parapharmacie)}, soit {DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(parPct)} de la valeur du stock.")
                     .Recommander("Repérer la parapharmacie qui ne tourne pas dans « Stock & Péremption » (stock dormant) et réduire ses réassorts.", false);

                // Remainders under PartNonClasseeSignificative are ignored as negligible.
                if (autres > 0m && autresPct >= PartNonClasseeSignificative)
                    b.Attention($"{DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(autres)} de stock ({DalvoNo.Modules.Statistiques.Synthese.Fmt.Pct(autresPct)}) porte sur des produits ni médicament, ni parapharmacie, ni ingrédient : ils ne comptent que dans le total.")
                     .Recommander("Vérifier la fiche de ces produits pour leur donner une catégorie : sinon la TVA et les analyses par catégorie sont faussées (voir « Contrôles & alertes »).", false);
            }

            // 4) Incohérence PA TTC < PA HT.
            if (paHt != null && paTtc != null && paHt.Total > 0m && paTtc.Total > 0m && paTtc.Total < paHt.Total)
            {
                // Tax can only add to a price. A purchase TTC total below the HT total therefore
                // means some TTC prices were entered wrongly.
                b.Attention($"La valeur au prix d'achat TTC ({DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(paTtc.Total)}) est inférieure à celle au prix d'achat HT ({DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(paHt.Total)}) : des prix d'achat TTC sont mal saisis.")
                 .Recommander("Contrôler les prix d'achat TTC des lots récents : le TTC ne peut pas être inférieur au HT.", false);
            }

            // 5) TVA à collecter (info).
            if (pvTtc != null && pvHt != null && pvTtc.Total > pvHt.Total)
            {
                // The gap between PV TTC and PV HT can only come from the parapharmacie tax that
                // GetValeurAsync removed.
                b.Info($"Le stock contient {DalvoNo.Modules.Statistiques.Synthese.Fmt.Da(pvTtc.Total - pvHt.Total)} de TVA à collecter à la vente (parapharmacie).");
            }

            // Returns everything the builder collected, in the order it was added.
            return b.Construire();
        }
    }
}
