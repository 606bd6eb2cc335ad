namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Paramètres du report "Clients chroniques" : période mensuelle + seuil.</summary>
public record ClientsChroniquesRequest(
    DateOnly? Mois = null,
    int? SeuilJours = null);

/// <summary>Ligne "Clients chroniques" : un assuré traité par un produit en cours sur la
/// période, avec sa prochaine échéance prévue.</summary>
public record ClientChroniqueDto(
    int Rang,
    string NumAssure,
    string RangAd,
    string Nom,
    string RangBadge,
    int NbProduits,
    DateOnly? ProchaineEcheance,
    string Produits,
    string? Telephone = null,
    bool TelephoneFamille = false,
    IReadOnlyList<string>? ProduitsListe = null);

/// <summary>Ligne "Produits chroniques" : agrège les patients chroniques par produit en cours
/// (DCI incluse).</summary>
public record ProduitChroniqueDto(
    int Rang,
    string NumEnr,
    string Nom,
    string Dci,
    decimal Qte,
    int NbPatients);
