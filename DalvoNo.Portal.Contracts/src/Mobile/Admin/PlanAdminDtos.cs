using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Une caractéristique du plan, telle que le CHAMP SAISIT. Le «&nbsp;quoi&nbsp;» — Centre
/// (groupe), Lignes (titre) — vient du catalogue, jamais du client&nbsp;: une entrée inconnue
/// ou inadaptée est rejetée, sinon l'enveloppe recevrait un slug que le moteur ignore.
/// </summary>
public record AdminPlanCaracteristiqueRequest(string Cle, string Valeur);

/// <summary>
/// Une caractéristique du plan, telle que l'APP l'affiche — la lecture pour l'écran de saisie
/// ET la vitrine, qui ne recopie plus ces libellés.
/// <para>
/// <b>Comment le champ se SAISIT.</b> <see cref="Reglable"/> &amp; <see cref="Choix"/> viennent
/// du CATALOGUE serveur, jamais de l'app&nbsp;: sans eux, le champ pourrait proposer une valeur
/// que le moteur ignore.
/// </para>
/// </summary>
public record AdminPlanCaracteristiqueDto(
    string Cle,
    string Titre,
    string Groupe,
    AdminPorteeCaracteristique Portee,
    string Plateformes,
    bool Reglable,
    string Valeur,
    string Etat,
    bool Exclue,
    /// <summary>
    /// Ce que choisir le RECOMMANDÉ («&nbsp;—&nbsp;») donne RÉELLEMENT, tel que le dérive
    /// <c>PlanMoteur::caracteristique()</c>. <see cref="Exclue"/> montre le jeté du Forfait&nbsp;;
    /// ce libellé porte ICI tout le reste de la dérivation&nbsp;: le jeté d'un Réseau (inapplicable
    /// à l'avenant), du Pack (non possédé), et une portée plus étroite que la plus large
    /// (Établissement&nbsp;→&nbsp;Foyer&nbsp;→&nbsp;Membre). L'app l'affiche tel quel — l'écran ne
    /// dérive plus rien.
    /// <para>Libellé SERVEUR&nbsp;: le catalogue est l'unique table de vérité — un libellé propre à l'app
    /// pourrait contredire le moteur, dire «&nbsp;Réseau&nbsp;» quand il répond «&nbsp;Membre&nbsp;».</para>
    /// </summary>
    string DefautLibelle,
    /// <summary>
    /// Les valeurs que la caractéristique accepte, dans l'ordre fourni par le portail
    /// (<c>PlanCaracteristique::choix()</c>) — non vide quand <see cref="Reglable"/>.
    /// </summary>
    IReadOnlyList<AdminPlanChoixDto> Choix);

/// <summary>
/// Une fonctionnalité signalée du plan, telle que l'APP l'édite.
/// </summary>
public record AdminPlanFeatureRequest(
    string Cle,
    string Valeur,
    string Libelle,
    bool Vitrine,
    int Ordre);

/// <summary>
/// Une fonctionnalité signalée du plan, telle que renvoyée au détail — <b>strictement ce que
/// le portail DÉCLARE</b> (<c>PlanFeature</c>)&nbsp;: l'app ne déduit pas la catégorie métier
/// d'un préfixe de clé. Parité vitrine — l'app est le MIROIR du portail : elle rend CE QUI EST,
/// comme le portail (<c>FeatureBlock</c>), jamais autre chose.
/// </summary>
public record AdminPlanFeatureDto(
    int Id,
    string Cle,
    string Valeur,
    string Libelle,
    bool Vitrine,
    int Ordre);

/// <summary>
/// Le détail d'un plan tel que l'ouvre <c>GET /plans/{id}</c>&nbsp;: le plan HYDRATÉ, le
/// CATALOGUE (source unique des groupes, titres et plateformes — aucune table n'est
/// dupliquée côté app), et les fonctionnalités signalées.
/// </summary>
public record AdminPlanDetailDto(
    int Id,
    AdminPlanSaisieDto Plan,
    IReadOnlyList<AdminPlanCaracteristiqueDto> Catalogue,
    IReadOnlyList<AdminPlanFeatureDto> Features);
