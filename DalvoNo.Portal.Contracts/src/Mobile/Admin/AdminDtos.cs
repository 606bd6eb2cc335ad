using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Une page de résultats : la liste rend ses lignes, la page courante et l'indicateur
/// de page suivante.
/// </summary>
public record AdminPage<T>(
    IReadOnlyList<T> Lignes,
    int Page,
    bool PageSuivante);

/// <summary>
/// Tableau de bord d'accueil du Back-office — les 6 compteurs de synthèse.
/// </summary>
public record AdminAccueilDto(
    int PharmaciesEnAttente,
    int PharmaciesActives,
    int AgentsEnLigne,
    int SignalementsNouveaux,
    int SignalementsOuverts,
    int DemandesATraiter);

/// <summary>
/// Une ligne du registre Signalements du Back-office : la pharmacie émettrice est rendue
/// en texte.
/// </summary>
public record AdminSignalementLigneDto(
    Guid Id,
    string Pharmacie,
    AdminSignalementKind Kind,
    AdminSignalementStatut Statut,
    string Titre,
    DateTime RecuLeUtc,
    int NbPieces);

/// <summary>
/// Registre Signalements = liste paginée + compteur « nouveaux ».
/// </summary>
public record AdminSignalementListeDto(
    int NbNouveaux,
    AdminPage<AdminSignalementLigneDto> Page);
