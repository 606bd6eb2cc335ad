using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Rapport analytique de la plateforme : KPIs, segmentation,
/// top pages/écrans et officines sur une période.
/// </summary>
public record AdminAnalyticsDto(
    DateOnly Du,
    DateOnly Au,
    AdminAnalyticsKpisDto Kpis,
    /// <summary>Série journalière : Portail / Mobile / Total.</summary>
    IReadOnlyList<AdminAnalyticsJourDto> Serie,
    /// <summary>Répartition Sessions : Portail / Mobile.</summary>
    IReadOnlyList<AdminAnalyticsPartDto> Surfaces,
    /// <summary>Répartition Sessions : Navigateur / Application.</summary>
    IReadOnlyList<AdminAnalyticsPartDto> Clients,
    /// <summary>Top pages portail.</summary>
    IReadOnlyList<AdminAnalyticsPageDto> TopPages,
    /// <summary>Top écrans mobile.</summary>
    IReadOnlyList<AdminAnalyticsPageDto> TopMobile,
    /// <summary>Pays les plus représentés (sessions).</summary>
    IReadOnlyList<AdminAnalyticsPartDto> TopPays,
    /// <summary>Villes les plus représentées (sessions).</summary>
    IReadOnlyList<AdminAnalyticsPartDto> TopVilles,
    /// <summary>Officines de la période.</summary>
    IReadOnlyList<AdminAnalyticsOfficineDto> Officines,
    /// <summary>Activité récente.</summary>
    IReadOnlyList<AdminAnalyticsRecentDto> Recents);

/// <summary>KPIs synthétiques d'une période.</summary>
public record AdminAnalyticsKpisDto(
    int UtilisateursActifs,
    int VisiteursUniques,
    int Sessions,
    int PagesVues,
    int Evenements,
    int OfficinesActives,
    double DureeMoyenneSec,
    double PagesParSession,
    int Dau,
    int Wau,
    int Mau);

/// <summary>Une ligne de la série journalière.</summary>
public record AdminAnalyticsJourDto(DateOnly Jour, int Portail, int Mobile, int Total);
