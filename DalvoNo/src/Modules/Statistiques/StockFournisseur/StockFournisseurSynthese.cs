using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.StockFournisseur
{
    /// <summary>
    /// Synthese textuelle de l'onglet "Par fournisseur" (stock courant), calculee a partir du stock
    /// courant qui alimente l'onglet.
    /// </summary>
    public static class StockFournisseurSynthese
    {
        public const string Autres = "AUTRES";
        /// <summary>Un fournisseur detenant plus de 50 % du stock = forte dependance.</summary>
        public const double PartDependanceForte = 50;
        /// <summary>Premier fournisseur sous 30 % du stock (avec au moins 3 fournisseurs) = bonne repartition.</summary>
        public const double PartRepartitionSaine = 30;
        /// <summary>Au-dela de 85 % du stock porte par les 3 premiers fournisseurs = top 3 concentre.</summary>
        public const double PartTop3Concentree = 85;
        /// <summary>Stock non rattache a un fournisseur a partir de 20 % du total.</summary>
        public const double PartSansFournisseurForte = 20;
        /// <summary>Part de stock entre en BL (par rapport au stock global) a partir de laquelle on en parle.</summary>
        public const double PartBlForte = 50;
        /// <summary>Sous cette part (en %) du stock fournisseurs, un fournisseur est marginal.</summary>
        public const double PartMarginale = 1;
        /// <summary>Nombre minimal de fournisseurs marginaux (sous PartMarginale) pour en parler.</summary>
        public const int NbMarginauxMin = 5;

        /// <summary>
        /// Builds the text summary for the supplier tab: key figures, the top ten suppliers, then
        /// one message per notable situation, each with its advice.
        /// </summary>
        public static SyntheseResultat Construire(IReadOnlyList<StockFournisseurRow> rows)
        {
            var b = new SyntheseBuilder();
            // A null list is treated as empty, and rows with no positive stock are ignored so they
            // never count as suppliers.
            var lignes = (rows ?? new List<StockFournisseurRow>()).Where(r => r != null && r.StockGlob > 0).ToList();
            var total = lignes.Sum(r => r.StockGlob);
            if (lignes.Count == 0 || total <= 0)
            {
                b.Info("Aucun stock valorisé : le stock courant est vide ou sans prix de vente.");
                return b.Construire();
            }

            // Supplier shares below are taken against totalFourn, which leaves out AUTRES, while
            // stock-wide shares use total.
            var fourns = lignes.Where(r => !EstAutres(r)).OrderByDescending(r => r.StockGlob).ToList();   // vrais fournisseurs en stock, du plus gros au moins gros
            var totalFourn = fourns.Sum(r => r.StockGlob);
            var sansFourn = lignes.Where(EstAutres).Sum(r => r.StockGlob);
            var bl = lignes.Sum(r => r.TotalBl);
            var fact = lignes.Sum(r => r.TotalFact);
            var para = lignes.Sum(r => r.TotFPara + r.TotBPara);
            var pctSans = Fmt.Part(sansFourn, total);
            var pctBl = Fmt.Part(bl, total);
            var pctPara = Fmt.Part(para, total);

            b.Donnee("Stock global (PPA)", Fmt.Da(total))
             .Donnee("Nombre de fournisseurs en stock", Fmt.N(fourns.Count))
             .Donnee("Stock entré sur facture", Fmt.Da(fact) + " (" + Fmt.Pct(Fmt.Part(fact, total)) + ")")
             .Donnee("Stock entré sur BL", Fmt.Da(bl) + " (" + Fmt.Pct(pctBl) + ")")
             .Donnee("Parapharmacie", Fmt.Da(para) + " (" + Fmt.Pct(pctPara) + ")")
             .Donnee("Stock sans fournisseur (AUTRES)", Fmt.Da(sansFourn) + " (" + Fmt.Pct(pctSans) + ")")
             .Donnee("Boîtes en stock", Fmt.N(lignes.Sum(r => r.NbU)));

            // Only the ten largest suppliers are listed individually.
            foreach (var f in fourns.Take(10))
            {
                b.Donnee("Fournisseur " + f.Fournisseur, $"{Fmt.Da(f.StockGlob)} ({Fmt.Pct(Fmt.Part(f.StockGlob, totalFourn))} du stock fournisseurs), dont BL {Fmt.Da(f.TotalBl)}");
            }

            // Messages : un par situation notable, chacun portant son conseil d'action.
            if (fourns.Count == 1)
            {
                // Tout le stock rattache est chez un seul fournisseur.
                b.Attention($"Tout le stock rattaché à un fournisseur vient de {fourns[0].Fournisseur} ({Fmt.Da(fourns[0].StockGlob)}).")
                 .Recommander("Ouvrir un compte chez un second grossiste pour les produits les plus vendus : une rupture chez l'unique fournisseur bloquerait l'officine.", false);
            }
            else if (fourns.Count > 1 && totalFourn > 0)
            {
                var premier = fourns[0];
                var pctPremier = Fmt.Part(premier.StockGlob, totalFourn);
                var pctTop3 = Fmt.Part(fourns.Take(3).Sum(r => r.StockGlob), totalFourn);
                // The checks are exclusive and ordered: dependence on the first supplier wins over
                // a concentrated top three, which wins over a well spread stock.
                if (pctPremier >= PartDependanceForte)
                {
                    b.Attention($"{premier.Fournisseur} porte à lui seul {Fmt.Pct(pctPremier)} du stock ({Fmt.Da(premier.StockGlob)} au PPA) : forte dépendance à ce fournisseur.")
                     .Recommander("Comparer les conditions de " + premier.Fournisseur + " avec un autre grossiste (« Répartition des achats ») et répartir une partie des commandes pour garder un second fournisseur en cas de rupture.", false);
                }
                else if (fourns.Count >= 4 && pctTop3 >= PartTop3Concentree)
                {
                    b.Info($"Les 3 premiers fournisseurs ({Fmt.Liste(fourns.Take(3).Select(r => r.Fournisseur), 5)}) portent {Fmt.Pct(pctTop3)} du stock.");
                }
                else if (fourns.Count >= 3 && pctPremier < PartRepartitionSaine)
                {
                    b.Positif($"Stock bien réparti entre {Fmt.Pluriel(fourns.Count, "fournisseur")} : le premier, {premier.Fournisseur}, n'en porte que {Fmt.Pct(pctPremier)}.");
                }
                else
                {
                    b.Info($"Premier fournisseur en stock : {premier.Fournisseur}, {Fmt.Da(premier.StockGlob)} ({Fmt.Pct(pctPremier)} du stock fournisseurs).");
                }
            }

            // Thresholds are inclusive: exactly 20 % without a supplier already triggers the
            // warning.
            if (pctSans >= PartSansFournisseurForte)
            {
                b.Attention($"{Fmt.Pct(pctSans)} du stock ({Fmt.Da(sansFourn)}) n'est rattaché à aucun fournisseur (inventaire, régularisation…).")
                 .Recommander("Saisir les réceptions par une entrée fournisseur plutôt que par inventaire ou régularisation : le stock reste ainsi rattaché à son fournisseur et à sa dette.", false);
            }

            if (pctBl >= PartBlForte)
            {
                // Only named suppliers are listed, so BL stock held under AUTRES adds to the share
                // but never appears in the names.
                var surBl = fourns.Where(r => r.TotalBl > 0).OrderByDescending(r => r.TotalBl).Select(r => r.Fournisseur);
                b.Attention($"{Fmt.Pct(pctBl)} du stock ({Fmt.Da(bl)}) est entré sur BL, sans facture — principalement chez {Fmt.Liste(surBl, 3)}.")
                 .Recommander("Réclamer les factures correspondant aux BL encore en stock : sans facture, ces achats n'apparaissent pas en « Comptabilité (G50) ».", false);
            }
            else if (bl > 0)
            {
                b.Info($"{Fmt.Pct(pctBl)} du stock ({Fmt.Da(bl)}) est entré sur BL.");
            }

            if (para > 0)
            {
                var premierPara = fourns.Where(r => r.TotFPara + r.TotBPara > 0).OrderByDescending(r => r.TotFPara + r.TotBPara).FirstOrDefault();
                b.Info($"La parapharmacie représente {Fmt.Pct(pctPara)} du stock ({Fmt.Da(para)})" + (premierPara != null ? ", surtout chez " + premierPara.Fournisseur + "." : "."));
            }

            // Petits fournisseurs : au-dessous de PartMarginale (1 %) de part ; on les resume s'ils sont trop nombreux pour etre detailles un par un.
            if (totalFourn > 0)
            {
                // With 1 % as the cut-off, 5 suppliers each below 1 % of 200 000 means each holds
                // less than 2 000.
                var marginaux = fourns.Where(r => Fmt.Part(r.StockGlob, totalFourn) < PartMarginale).ToList();
                if (marginaux.Count >= NbMarginauxMin)
                {
                    b.Info($"{Fmt.Pluriel(marginaux.Count, "fournisseur")} pèsent chacun moins de {Fmt.Pct(PartMarginale)} du stock ({Fmt.Da(marginaux.Sum(r => r.StockGlob))} au total).")
                     .Recommander("Regrouper ces petites commandes chez les fournisseurs principaux pour atteindre leurs seuils de remise.", false);
                }
            }

            return b.Construire();
        }

        /// <summary>
        /// The comparison ignores case, so a supplier stored as "Autres" is treated as the
        /// unattached bucket too.
        /// </summary>
        internal static bool EstAutres(StockFournisseurRow r) => string.Equals(r.Fournisseur, Autres, System.StringComparison.OrdinalIgnoreCase);
    }
}
