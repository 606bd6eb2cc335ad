using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Filtres de la page "Boites vendues" : période (Du / Au), comparaison,
/// fournisseur, client, canal, catégorie, recherche et granularité.
/// </summary>
public record BoitesVenduesRequest(
    DateOnly? Du = null,
    DateOnly? Au = null,
    string? Comparaison = null,
    Guid? FournisseurId = null,
    int? ClientId = null,
    string? Canal = null,
    string? Categorie = null,
    string? Recherche = null,
    string? ModeRecherche = null,
    string? Granularite = null);

/// <summary>Total global sur la période filtrée.</summary>
public record BoitesTotauxDto(
    decimal Boites,
    decimal CA,
    decimal CoutAchat,
    /// <summary>Marge valorisée sur la période.</summary>
    decimal Benefice,
    int NbVentes,
    int NbLignes,
    /// <summary>CA des ventes encaissées en espèces.</summary>
    decimal Especes,
    /// <summary>CA des ventes encaissées par TPE.</summary>
    decimal Tpe,
    /// <summary>Part du CA total qui finit dans la caisse physique.</summary>
    decimal PartCaisse,
    /// <summary>Produits distincts vendus sur la période.</summary>
    int NbProduits,
    int NbClients,
    /// <summary>Fournisseurs distincts des produits vendus sur la période.</summary>
    int NbFournisseurs,
    /// <summary>Lignes de vente avec marge négative.</summary>
    int NbLignesAPerte,
    /// <summary>Perte cumulée des lignes à marge négative.</summary>
    decimal PerteLignes);

/// <summary>Ligne de tableau d'évolution selon la granularité.</summary>
public record BoitesPeriodeDto(
    DateOnly Debut,
    /// <summary>Libellé de la tranche.</summary>
    string Periode,
    decimal Boites,
    decimal CA,
    decimal CoutAchat,
    /// <summary>Marge valorisée par tranche.</summary>
    decimal Benefice,
    int NbVentes,
    /// <summary>CA de la tranche encaissé en espèces.</summary>
    decimal Especes,
    /// <summary>CA de la tranche encaissé par TPE.</summary>
    decimal Tpe,
    double PartCA);
