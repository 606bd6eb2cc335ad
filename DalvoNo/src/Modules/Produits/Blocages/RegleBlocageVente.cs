using System;
using System.Globalization;

namespace DalvoNo.Modules.Produits.Blocages
{
    /// <summary>
    /// Un blocage de vente : l'administrateur coupe la sortie d'un lot ou d'un produit entier,
    /// en totalité ou en gardant un stock minimal.
    /// </summary>
    /// <param name="Id">Id du blocage en base (0 = pas encore enregistré).</param>
    /// <param name="Seuil">Stock à préserver. Vide = aucune sortie, quel que soit le stock.</param>
    /// <param name="Motif">Raison du blocage.</param>
    public sealed record BlocageVenteRegle(int Id, decimal? Seuil, string? Motif = null)
    {
        /// <summary>Interdit toute sortie, quel que soit le stock restant.</summary>
        public bool EstTotal => Seuil is null;
    }

    /// <summary>
    /// Règle pure du blocage de vente : décide si une sortie de stock est acceptable.
    ///
    /// Isolée des entités et du rendu. Un blocage vit sur deux niveaux, le lot *et* le produit :
    /// la sortie est refusée dès que l'un des deux la retient.
    /// </summary>
    public static class RegleBlocageVente
    {
        /// <summary>
        /// Marge de comparaison, bien en dessous de la précision des stocks (3 décimales) :
        /// elle absorbe le bruit d'arrondi.
        /// </summary>
        public const decimal Tolerance = 0.000001m;

        /// <summary>
        /// Message de refus de la vente — ou <c>null</c> si elle peut avoir lieu.
        /// </summary>
        /// <param name="sortie">Quantité qui quitterait le stock.</param>
        /// <param name="blocageLot">Blocage porté par le lot, s'il existe.</param>
        /// <param name="stockLot">Stock du lot avant la sortie.</param>
        /// <param name="blocageProduit">Blocage porté par le produit, s'il existe.</param>
        /// <param name="stockProduit">Stock total du produit avant la sortie.</param>
        /// <param name="nomProduit">Nom du produit, pour le message.</param>
        /// <param name="codeBarreLot">Code-barres du lot, pour le message.</param>
        public static string? Refus(decimal sortie,
            BlocageVenteRegle? blocageLot, decimal stockLot,
            BlocageVenteRegle? blocageProduit, decimal stockProduit,
            string nomProduit, string? codeBarreLot)
        {
            // Zero or negative quantities are returns or no-ops, never refused, even under a total
            // block.
            if (sortie <= 0) return null;

            // The lot is checked first, so when both levels refuse, the lot's message is the one
            // shown.
            if (blocageLot is not null)
            {
                var apres = stockLot - sortie;
                if (blocageLot.EstTotal)
                    return $"Vente bloquée par l'administrateur : le lot {Code(codeBarreLot)} de « {nomProduit} » ne peut plus sortir du stock.";
                // Refused only when the stock would fall strictly below the threshold: with stock
                // 10 and threshold 4, an exit of 6 passes (4 left) and an exit of 7 is refused.
                if (apres < blocageLot.Seuil!.Value - Tolerance)
                    return $"Vente bloquée par l'administrateur : le lot {Code(codeBarreLot)} de « {nomProduit} » doit garder au moins " +
                           $"{Qte(blocageLot.Seuil.Value)} en stock (il en resterait {Qte(Math.Max(apres, 0m))}).";
            }

            if (blocageProduit is not null)
            {
                var apres = stockProduit - sortie;
                if (blocageProduit.EstTotal)
                    return $"Vente bloquée par l'administrateur : « {nomProduit} » ne peut plus sortir du stock.";
                if (apres < blocageProduit.Seuil!.Value - Tolerance)
                    return $"Vente bloquée par l'administrateur : « {nomProduit} » doit garder au moins " +
                           $"{Qte(blocageProduit.Seuil.Value)} en stock (il en resterait {Qte(Math.Max(apres, 0m))}).";
            }

            return null;
        }

        /// <summary>
        /// Quantité encore vendable avant l'atteinte du seuil. Vide sans blocage,
        /// zéro à blocage total.
        /// </summary>
        public static decimal? Disponible(BlocageVenteRegle? blocage, decimal stock)
        {
            if (blocage is null) return null;
            if (blocage.EstTotal) return 0m;
            // E.g. stock 10 with threshold 4 gives 6; stock 3 with threshold 4 gives 0, never a
            // negative amount.
            return Math.Max(stock - blocage.Seuil!.Value, 0m);
        }

        /// <summary>Libellé court d'un blocage.</summary>
        public static string Description(decimal? seuil)
            => seuil is null ? "Vente bloquée" : $"Réserve de {Qte(seuil.Value)}";

        private static string Code(string? codeBarre)
            => string.IsNullOrWhiteSpace(codeBarre) ? "(sans code)" : codeBarre.Trim();

        /// <summary>Quantité au format français.</summary>
        public static string Qte(decimal q)
            => Math.Round(q, 3).ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"));
    }
}
