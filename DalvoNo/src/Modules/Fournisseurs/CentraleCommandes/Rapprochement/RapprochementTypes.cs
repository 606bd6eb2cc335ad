using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>Nature d'un écart relevé entre la commande et ce qui a été facturé/reçu.</summary>
public enum EcartRapprochement
{
    NonLivre,
    Manquant,
    Excedent,
    HorsCommande,
    PrixPlusEleve,
    PrixPlusBas,
    UgManquante,
    RemiseManquante,
}

/// <summary>
/// Marges tolérées avant de relever un écart : quantité (en boîtes), prix (montant fixe ou part
/// du prix commandé, la plus grande des deux).
/// </summary>
public sealed record TolerancesRapprochement(decimal Quantite, decimal PrixMontant, decimal PrixPourcent)
{
    public static TolerancesRapprochement ParDefaut { get; } = new(0m, 0.01m, 0.01m);

    /// <summary>Les paramètres de l'officine ne portent pas de tolérances propres : valeurs par défaut.</summary>
    public static TolerancesRapprochement DepuisParametres() => ParDefaut;
}

/// <summary>Une ligne de commande telle que le rapprochement la compare aux réceptions.</summary>
public sealed record LigneCommandeRapprochee(
    Guid ProduitId,
    string Produit,
    decimal QteCommandee,
    decimal PrixAchat,
    TypeBonus TypeBonus,
    decimal ValeurBonus,
    bool EnRupture,
    bool PrixEstime)
{
    /// <summary>Unités gratuites attendues pour la quantité commandée.</summary>
    public decimal UgAttendue => TypeBonus switch
    {
        TypeBonus.UG_Pourcent => Math.Floor(QteCommandee * ValeurBonus),
        TypeBonus.UG_Qte or TypeBonus.UG => ValeurBonus,
        _ => 0m
    };

    public decimal RistourneAttendue => TypeBonus == TypeBonus.Ristourne ? ValeurBonus : 0m;

    public static LigneCommandeRapprochee DepuisLigneCommande(LigneCommandeSet l) => new(
        l.ProduitId,
        l.Produit?.NomCommercial ?? "Produit",
        l.QteCommandee,
        l.PrixAchat,
        l.TypeBonus,
        l.ValeurBonus,
        l.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE,
        l.PrixEstime);
}
