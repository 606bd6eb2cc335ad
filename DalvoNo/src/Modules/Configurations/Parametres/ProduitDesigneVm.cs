/*
 * Immutable product id and display name; a null or blank name becomes a fixed placeholder.
 */
namespace DalvoNo.Modules.Configurations.Parametres;

public sealed class ProduitDesigneVm
{
    public ProduitDesigneVm(Guid id, string nom)
    {
        Id = id;
        Nom = string.IsNullOrWhiteSpace(nom) ? "(produit sans nom)" : nom;
    }

    public Guid Id { get; }
    public string Nom { get; }
}
