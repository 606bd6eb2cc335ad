namespace DalvoNo.Modules.Stock.Fiche;

/// <summary>Nature du document affiché par une fiche d'entrée (voir FicheEntreeRepository.NatureDe).</summary>
public enum NatureFiche
{
    Autre,
    Facture,
    BL,
    /// <summary>Même nature que <see cref="BL"/>, sous son nom long.</summary>
    BonLivraison = BL,
    RemiseFinanciere,
    Avoir,
    EchangeRecu,
    AchatClient,
    Regularisation,
    Inventaire,
}
