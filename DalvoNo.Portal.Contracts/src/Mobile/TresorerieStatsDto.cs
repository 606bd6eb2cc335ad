using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Synthèse trésorerie de la période : encaissements vs décaissements.
/// </summary>
public record TresorerieStatsDto(
    DateOnly                     Du,
    DateOnly                     Au,
    decimal                      Encaissements,     // Total encaissé sur la période
    decimal                      Decaissements,     // Total décaissé sur la période
    decimal                      EcartTotal,        // Σ écarts signés
    decimal                      Manquants,         // Σ écarts négatifs
    decimal                      Excedents,         // Σ écarts positifs
    int                          NbSessions,
    IReadOnlyList<EcartSessionDto> EcartsSessions,
    IReadOnlyList<EcartEmployeDto> EcartsEmployes,
    SyntheseStatDto?              Synthese = null
);

/// <summary>
/// Per-employee drawer discrepancy over the period. EcartTotal is signed like the session
/// discrepancies: a negative value means cash was missing, a positive value means surplus.
/// NbSessions counts the sessions that produced it.
/// </summary>
public record EcartEmployeDto(
    string  Employe,
    int     NbSessions,
    decimal EcartTotal
);
