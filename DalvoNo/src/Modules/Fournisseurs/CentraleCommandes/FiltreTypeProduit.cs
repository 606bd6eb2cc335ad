namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>Famille de produits retenue par la centrale de commandes.</summary>
public enum FiltreTypeProduit
{
    Tous,
    Medicaments,
    Parapharmacie,
}
