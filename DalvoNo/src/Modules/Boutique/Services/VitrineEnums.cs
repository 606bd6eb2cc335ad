namespace DalvoNo.Modules.Boutique.Services;

/// <summary>Disponibilité affichée en vitrine (même ordre que DisponibiliteVitrine du portail : la valeur entre dans l'empreinte).</summary>
public enum DisponibiliteVitrineLocale
{
    EnStock,
    DernieresPieces,
    Epuise,
}

/// <summary>Raison pour laquelle un produit n'est pas publié ; <see cref="Aucun"/> s'il l'est.</summary>
public enum MotifNonPublie
{
    Aucun,
    RetireDuCatalogue,
    SansPrix,
    PrixNonSuperieurAZero,
    ProduitInactif,
    AucunLotServable,
    LotsSansPrix,
}
