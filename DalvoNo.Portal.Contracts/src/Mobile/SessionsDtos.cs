using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Opération individuelle au sein d'une session de caisse.</summary>
public record OperationCaisseDto(
    long Id,
    DateTime Date,
    string TypeOperation,
    string? Motif,
    string? Client,
    string? Employe,
    decimal Montant,
    decimal MontantTPE,
    string? Observation);

/// <summary>Détail d'une session avec ses opérations.</summary>
public record SessionDetailDto(
    SessionJournalDto Session,
    IReadOnlyList<OperationCaisseDto> Operations,
    int TotalOperations = 0);
