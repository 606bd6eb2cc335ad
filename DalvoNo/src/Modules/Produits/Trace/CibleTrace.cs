namespace DalvoNo.Modules.Produits.Trace;
/// <summary>
/// Le « curseur universel » d'un élément : ce qui permet de tracer ou d'ouvrir quelque chose pour
/// un élément, quel que soit son type et la liste d'où il vient.
/// <para>
/// Les lignes de l'application n'ont pas toutes la même forme : les unes portent le code d'un lot,
/// d'autres portent le code d'un produit, d'autres les deux, d'autres encore ni l'un ni l'autre.
/// Plutôt que de demander à chaque appelant de savoir quel code il possède, tout passe par ce type.
/// </para>
/// <para>
/// Un champ peut rester vide (ex. pas de fiche produit) et le menu se limite alors à ce sur quoi on
/// peut réellement agir.
/// </para>
/// </summary>
public record struct CibleTrace(
    int LotId,
    Guid ProduitId,
    string? CodeCnas = null,
    bool VueProduit = false,
    string? CodeLot = null,
    string? NomProduit = null)
{
    /// <summary>
    /// Vrai s'il y a un lot pour demander « Où en est ce lot ? » — soit parce que le curseur le
    /// porte déjà (<see cref="LotId"/>), soit parce que le curseur en désigne un par son code
    /// (<see cref="CodeLot"/>).
    /// </summary>
    public bool AUnLot => LotId > 0 || !string.IsNullOrWhiteSpace(CodeLot);

    /// <summary>
    /// Vrai s'il y a un produit : un Id, un code CNAS, un lot ou, à défaut, un nom de produit en clair.
    /// </summary>
    public bool AUnProduit => ProduitId != Guid.Empty || !string.IsNullOrWhiteSpace(CodeCnas) || AUnLot || !string.IsNullOrWhiteSpace(NomProduit);

    /// <summary>Vrai si le curseur ne désigne rien.</summary>
    public bool EstVide => !AUnLot && !AUnProduit;
}
