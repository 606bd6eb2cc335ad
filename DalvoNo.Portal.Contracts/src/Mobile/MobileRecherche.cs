using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Un critère de filtre construit par l'écran mobile de recherche :
/// un chemin, un opérateur et une valeur facultative.
/// </summary>
public record CritereRecherche(
    string Chemin,
    OperateurRecherche Operateur,
    string? Valeur = null);

/// <summary>
/// Requête de découverte d'un schéma de recherche pour une ressource donnée.
/// </summary>
public record SchemaRechercheRequest(string Ressource);

/// <summary>
/// Requête d'analyse pivot sur le cube d'achats fournisseurs.
/// </summary>
/// <param name="Du">Borne basse sur la date d'achat.</param>
/// <param name="Au">Borne haute sur la date d'achat.</param>
/// <param name="Granularite">Granularité temporelle de l'analyse.</param>
/// <param name="Mesure">Mesure analysée.</param>
/// <param name="AxeLigne">Axe pivotant en lignes.</param>
/// <param name="AxeColonne">Axe pivotant en colonnes.</param>
/// <param name="Canaux">Filtre optionnel — libellés de canaux.
/// `null` : pas de filtre côté canal.</param>
/// <param name="Organismes">Filtre optionnel — libellés d'organismes.
/// `null` : pas de filtre côté organisme.</param>
/// <param name="Categories">Filtre optionnel — libellés de catégories de
/// produits. `null` : pas de filtre côté catégorie.</param>
/// <param name="Origines">Filtre optionnel — libellés d'origines.
/// `null` : pas de filtre côté origine.</param>
/// <param name="Fournisseurs">Filtre optionnel — libellés de fournisseurs.
/// `null` : pas de filtre côté fournisseur.</param>
public record AnalyseCubeRequest(
    DateOnly? Du = null,
    DateOnly? Au = null,
    string? Granularite = null,
    string? Mesure = null,
    string? AxeLigne = null,
    string? AxeColonne = null,
    string? Canaux = null,
    string? Organismes = null,
    string? Categories = null,
    string? Origines = null,
    string? Fournisseurs = null);

/// <summary>
/// Cellule d'une matrice d'analyse cube fournisseurs (croisement
/// ligne × colonne porteur d'une valeur dans la mesure active).
/// </summary>
public record CelluleCubeDto(string Ligne, string Colonne, decimal Valeur);

/// <summary>
/// Composante d'une ventilation — un poste nommé et son montant.
/// </summary>
public record ComposanteCubeDto(string Nom, decimal Montant);

/// <summary>
/// Ventilation d'un axe d'analyse cube par composante financière.
///
/// Porte les postes d'une dimension d'analyse et d'un libellé donnés.
/// </summary>
public record VentilationCubeDto(
    string Dimension,
    string Libelle,
    IReadOnlyList<ComposanteCubeDto> Postes);

/// <summary>
/// Point sur un axe continu d'analyse cube : clé, libellé et valeur
/// de la mesure.
/// </summary>
public record PointCubeDto(int Cle, string Label, decimal Valeur);
