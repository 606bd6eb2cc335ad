namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;

/// <summary>Onglets de la liste des fournisseurs.</summary>
public enum FournisseurStatut
{
    Actifs,
    Anciens,
    Tous,
}
