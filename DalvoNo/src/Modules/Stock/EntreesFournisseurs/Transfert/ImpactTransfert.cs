using System;
using System.Collections.Generic;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    // Tels quels dans « Les chiffres concernés » en bas de la fenêtre.
    public sealed record NoteImpactTransfert(bool EstAttention, string Texte);

    /// <summary>
    /// Ce que l'opération va changer sur les deux entrées, chiffré avant toute écriture.
    /// </summary>
    public sealed class ImpactTransfert
    {
        public string SourceDesignation { get; init; }
        public string SourceFournisseur { get; init; }
        public decimal SourceNetAvant { get; init; }
        public decimal SourceNetApres { get; init; }
        /// <summary>« ⚠ Écart de 4 200,00 DA avec la facture », ou « ✓ Conforme à la facture » : null s'il n'y a pas de facture.</summary>
        public string SourceControle { get; init; }
        public string CibleDesignation { get; init; }
        public string CibleFournisseur { get; init; }
        public decimal CibleNetAvant { get; init; }
        public decimal CibleNetApres { get; init; }
        public string CibleControle { get; init; }
        /// <summary>
        /// Already pluralised for display, e.g. "1 ligne" or "3 lignes".
        /// </summary>
        public string LignesDeplacees { get; init; }
        /// <summary>Un lot coché porte un avoir auprès de son fournisseur : l'opération doit être refusée.</summary>
        public bool Bloque { get; init; }
        /// <summary>Les avertissements et les notes : changement de fournisseur, mode de remise changé, type de document changé…</summary>
        public IReadOnlyList<NoteImpactTransfert> Notes { get; init; } = Array.Empty<NoteImpactTransfert>();

        /// <summary>
        /// Arrow plus the absolute difference: from 1 000 to 800 gives "▼ 200,00 DA". Equal values
        /// show "▲ 0,00 DA".
        /// </summary>
        public string SourceVariation => ImpactTransfertEntree.Variation(SourceNetAvant, SourceNetApres);
        public string CibleVariation => ImpactTransfertEntree.Variation(CibleNetAvant, CibleNetApres);
    }
}
