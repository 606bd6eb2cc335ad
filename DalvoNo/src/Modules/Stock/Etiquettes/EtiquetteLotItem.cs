using Prism.Mvvm;
using DalvoNo.Modules.Core.Printing;

namespace DalvoNo.Modules.Stock.Etiquettes;

/// <summary>Un lot potentiellement étiqueté : une ligne d'entrée, avec la quantité d'étiquettes souhaitée.</summary>
public class EtiquetteLotItem : BindableBase, IPrintableBarcodeTicket
{
    private int qte;

    /// <summary>Nom commercial du produit, avec le libellé de dosage.</summary>
    public string? NomCommercial { get; set; }
    public string? CodeBarre { get; set; }
    public decimal PrixVente { get; set; }
    public DateTime? Expiration { get; set; }
    public string? Lot { get; set; }
    /// <summary>Quantité reçue pour ce lot.</summary>
    public decimal QteRecue { get; set; }

    /// <summary>Un lot sans code‑barre attribué ne peut pas être étiqueté.</summary>
    public bool Imprimable => !string.IsNullOrWhiteSpace(CodeBarre);

    public string? RaisonNonImprimable => Imprimable ? null : "Pas de code-barre";

    /// <summary>Quantité d'étiquettes à imprimer ; 0 par défaut pour les lots sans code‑barre.</summary>
    public int QteAImprimer
    {
        get => qte;
        set
        {
            var v = Math.Max(0, value);
            // When the clamped value equals the stored one, for example a negative entry on a
            // field already at 0, the notification is still raised so the bound cell shows 0
            // again.
            if (SetProperty(ref qte, v)) QteChangee?.Invoke(); else RaisePropertyChanged();
        }
    }

    public Action? QteChangee { get; set; }

    /// <summary>
    /// A fractional quantity is truncated toward zero by the cast before clamping, so 2.9 becomes
    /// 2.
    /// </summary>
    decimal IPrintableBarcodeTicket.Qte { get => QteAImprimer; set => QteAImprimer = (int)value; }
}
