/*
 * Works out, before anything is written, what moving selected lines from a source entry to a
 * target entry will do, and recomputes a moved line's columns under the target's discount mode.
 * Calculer is the entry point: it prices each line with Apport under each entry's own
 * IsRemiseGlobal, checks both new nets against their invoices with ControleFacture, and gathers
 * warnings through Notes. Designation and Variation also back display properties of the DTOs.
 * AppliquerModeRemise works on its own and fills a line's columns one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    /// <summary>
    /// Calcul de l'incidence d'un transfert de lignes entre deux entrées, et remise du total
    /// d'une ligne d'entrée au mode de remise de l'entrée qui la reçoit.
    /// </summary>
    public static class ImpactTransfertEntree
    {
        /// <summary>
        /// « BL n° BL-88421 » — sans numéro, mention de l'absence et de l'identifiant : deux
        /// livraisons sans référence ne sont pas la même « BL sans numéro ».
        /// </summary>
        public static string Designation(TypeEntree type, string numero, int id)
            => string.IsNullOrWhiteSpace(numero)
                ? $"{Libelle(type)} sans numéro (#{id})"
                : $"{Libelle(type)} n° {numero}";

        /// <summary>
        /// Every type other than BL is labelled "Facture".
        /// </summary>
        private static string Libelle(TypeEntree type) => type == TypeEntree.BL ? "BL" : "Facture";

        /// <summary>
        /// Only reads its arguments. An empty selection leaves both nets unchanged and yields "0
        /// lignes".
        /// </summary>
        public static ImpactTransfert Calculer(
            EntreeSourceDto origine,
            IReadOnlyCollection<LigneATransfererDto> selection,
            EntreeCibleDto cible)
        {
            // The source loses each line at the value it carries under the source's own mode.
            // Example: TotalNet 10000, one line worth 3000 without and 2700 with a global
            // discount, source without one, so 10000 − 3000 = 7000.
            var netSource = Math.Round(origine.TotalNet - selection.Sum(l => l.Apport(origine.IsRemiseGlobal)), 2);
            // The target gains the same line at its own mode. Example: 5000 plus 2700 under a
            // global discount gives 7700. Both sides are rounded to two decimals.
            var netCible = Math.Round(cible.TotalNet + selection.Sum(l => l.Apport(cible.IsRemiseGlobal)), 2);
            var changementFournisseur = cible.FournisseurId != origine.FournisseurId;
            // A line under a credit note blocks the move only when the supplier changes. Within
            // the same supplier nothing blocks.
            var bloque = changementFournisseur && selection.Any(l => l.SousAvoir);

            return new ImpactTransfert
            {
                SourceDesignation = origine.Designation,
                SourceFournisseur = origine.Fournisseur,
                SourceNetAvant = origine.TotalNet,
                SourceNetApres = netSource,
                SourceControle = ControleFacture(netSource, origine.TotalNetFacture),
                CibleDesignation = cible.Designation,
                CibleFournisseur = cible.Fournisseur,
                CibleNetAvant = cible.TotalNet,
                CibleNetApres = netCible,
                CibleControle = ControleFacture(netCible, cible.TotalNetFacture),
                LignesDeplacees = selection.Count == 1 ? "1 ligne" : $"{selection.Count} lignes",
                Bloque = bloque,
                Notes = Notes(origine, selection, cible, bloque),
            };
        }

        /// <summary>
        /// Equal amounts show "▲ 0,00 DA" because the arrow test is &gt;=. The amount is always the
        /// absolute difference, formatted with the current culture.
        /// </summary>
        public static string Variation(decimal avant, decimal apres)
            => $"{(apres >= avant ? "▲" : "▼")} {Math.Abs(apres - avant):N2} DA";

        /// <summary>
        /// Écart du net réel à la facture, quand il y en a une.
        /// Null quand la facture ne porte pas de net : l'entrée n'a pas de facture à contrôler.
        /// </summary>
        public static string ControleFacture(decimal netApres, decimal netFacture)
            => netFacture == 0m ? null
                : Math.Abs(netApres - netFacture) < 0.01m ? "✓ Conforme à la facture"
                : $"⚠ Écart de {Math.Abs(netApres - netFacture):N2} DA avec la facture";

        /// <summary>
        /// The notes appear in the order they are added: blocking first, then supplier, discount
        /// mode, document type, an emptied source, and the closing note.
        /// </summary>
        private static List<NoteImpactTransfert> Notes(
            EntreeSourceDto origine,
            IReadOnlyCollection<LigneATransfererDto> selection,
            EntreeCibleDto cible,
            bool bloque)
        {
            var notes = new List<NoteImpactTransfert>();
            if (bloque)
            {
                notes.Add(new NoteImpactTransfert(true,
                    "Un lot coché porte déjà un avoir auprès de son fournisseur : décochez-le, "
                    + "ou choisissez une entrée du même fournisseur."));
            }
            if (cible.FournisseurId != origine.FournisseurId)
            {
                notes.Add(new NoteImpactTransfert(true,
                    $"Changement de fournisseur : la dette passe de « {origine.Fournisseur} » à « {cible.Fournisseur} », "
                    + "et les ventes passées de ces lots seront réattribuées dans les statistiques."));
            }
            if (cible.IsRemiseGlobal != origine.IsRemiseGlobal)
            {
                // When every selected line costs the same under both modes, a change of discount
                // mode moves no cost, so no note is added.
                if (selection.Any(l => l.ApportHorsRemiseGlobale != l.ApportSousRemiseGlobale))
                {
                    notes.Add(new NoteImpactTransfert(true, cible.IsRemiseGlobal
                        ? "La destination porte une remise globale : les remises propres aux lignes "
                            + "ne s'appliquent plus, leur coût de revient change."
                        : "La destination n'a pas de remise globale : les remises propres aux lignes "
                            + "s'appliquent de nouveau, leur coût de revient change."));
                }
            }
            // Added whenever the source has a global discount, whatever the target, because that
            // discount amount itself is not recomputed.
            if (origine.IsRemiseGlobal)
            {
                notes.Add(new NoteImpactTransfert(true,
                    "La remise globale de l'entrée d'origine ne change pas : ajustez-la si elle couvrait ces lignes."));
            }
            if (cible.TypeEntree != origine.TypeEntree)
            {
                notes.Add(new NoteImpactTransfert(false,
                    $"Ces lots passent d'un {Libelle(origine.TypeEntree)} à un {Libelle(cible.TypeEntree)}."));
            }
            // Compares counts only, not line ids, so it assumes the selection comes from the
            // source's own lines.
            if (selection.Count >= origine.Lignes.Count)
            {
                notes.Add(new NoteImpactTransfert(false,
                    "L'entrée d'origine n'aura plus aucune ligne : elle reste enregistrée, à vous de la compléter ou de la supprimer."));
            }
            // Always added, so the list is never empty.
            notes.Add(new NoteImpactTransfert(false,
                "Les lots, leurs quantités, leurs codes-barres et le stock ne changent pas."));
            return notes;
        }

        /// <summary>
        /// Recalcule les colonnes de la ligne avec les formules de LigneEntreeUpdater.Formules,
        /// mode de remise imposé.
        /// </summary>
        public static void AppliquerModeRemise(LigneEntreeSet ligne, bool remiseGlobale)
        {
            var formules = LigneEntreeUpdater.Formules;
            // The new object carries only the imposed flag. Every other field of Entree on this
            // line is left at its default.
            ligne.Entree = new EntreeFournisseurSet { IsRemiseGlobal = remiseGlobale };
            // Each formula receives the line with the columns assigned just before it. Reordering
            // these steps would feed later formulas stale values, for example Net before Remise.
            ligne.Remise = formules["Remise"](ligne);
            ligne.Net = formules["Net"](ligne);
            ligne.MargeReelle = formules["MargeReelle"](ligne);
            ligne.MargeReellePourcent = formules["MargeReellePourcent"](ligne);
            ligne.TotalRemise = formules["TotalRemise"](ligne);
            ligne.TotalNet = formules["TotalNet"](ligne);
            ligne.TotalMargeReelle = formules["TotalMargeReelle"](ligne);
        }
    }
}
