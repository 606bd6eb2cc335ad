/*
 * Immutable positional records that carry admin analytics figures and API key listings. They hold
 * data only, with no methods, and compare by value as records do.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Pairs a display label with one integer value.
/// </summary>
public record AdminAnalyticsPartDto(string Label, int Valeur);

/// <summary>
/// Traffic for one path, with its label and integer view and visitor counts.
/// </summary>
public record AdminAnalyticsPageDto(
    string Chemin,
    string Libelle,
    int Vues,
    int Visiteurs);

/// <summary>
/// Activity for one officine; DerniereActiviteUtc may be null when no last activity time is given.
/// </summary>
public record AdminAnalyticsOfficineDto(
    Guid Id,
    string Nom,
    int Evenements,
    DateTime? DerniereActiviteUtc);

/// <summary>Une ligne du flux d'activité.</summary>
public record AdminAnalyticsRecentDto(
    DateTime QuandUtc,
    string Surface,
    string? Officine,
    string? Chemin,
    string? Libelle,
    int Statut,
    string? Client);

/// <summary>Une opération IA.</summary>
public record AdminOperationIADto(string Code, string Libelle);

/// <summary>Une clé d'accès (sans le secret) — liste d'administration.</summary>
public record AdminCleApiDto(
    int Id,
    string Libelle,
    string Operation,
    string OperationLibelle,
    bool Active,
    int EchecsConsecutifs,
    DateTime? DerniereUtilisationUtc,
    DateTime AjouteeLeUtc,
    DateTime? DesactiveeLeUtc);
