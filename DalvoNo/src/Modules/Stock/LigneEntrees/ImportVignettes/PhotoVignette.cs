using Prism.Mvvm;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

/// <summary>
/// Une image de vignette envoyée à l'IA, avec la quantité qu'on attribue à ses
/// lignes quand on travaille photo par photo.
/// </summary>
public class PhotoVignette : BindableBase
{
    /// <summary>
    /// Null or a positive count, never zero or negative.
    /// </summary>
    private int? _quantite;

    public PhotoVignette(byte[] image, int? quantite = null)
    {
        Image = image;
        // A quantity of zero or less is stored as null, meaning no quantity for this photo.
        _quantite = quantite is > 0 ? quantite : null;
    }

    public byte[] Image { get; }

    /// <summary>Null = pas de quantité propre à cette photo (une vignette vaut alors
    /// pour une unité, sauf si sa ligne en porte une déjà — voir ImportVignettes).</summary>
    public int? Quantite
    {
        get => _quantite;
        // Setting zero or less clears the quantity instead of storing it.
        set => SetProperty(ref _quantite, value > 0 ? value : null);
    }
}
