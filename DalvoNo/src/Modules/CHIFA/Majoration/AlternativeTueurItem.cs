/*
 * Formats one reimbursed substitute of a killer product for display, reading every value from the
 * wrapped alternative on each access.
 */
namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Un substitutif remboursé, tel qu'il apparaît dans le dépliage d'un produit tueur.
/// </summary>
public sealed class AlternativeTueurItem(AlternativeMajoration alternative)
{
    public AlternativeMajoration Alternative { get; } = alternative;

    public string Nom => Alternative.MemeProduit ? "Autre lot du même produit" : Alternative.Nom;
    public bool IsLocal => Alternative.IsLocal;
    public bool MemeProduit => Alternative.MemeProduit;

    /// <summary>
    /// Equal bounds show a single price; otherwise a min–max range.
    /// </summary>
    public string Prix => Alternative.PrixMin == Alternative.PrixMax
        ? $"{Alternative.PrixMin:N2} DA"
        : $"{Alternative.PrixMin:N2} – {Alternative.PrixMax:N2} DA";

    /// <summary>
    /// The lot count is appended only above one lot.
    /// </summary>
    public string Detail =>
        $"TR {Alternative.TarifRef:N2} · {Alternative.Qte:0.##} boîte(s)" +
        (Alternative.NbLots > 1 ? $" · {Alternative.NbLots} lots" : string.Empty);
}
