using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Une entrée de l'historique d'une tâche.</summary>
public record TacheEvenementDto(
    long Id,
    Guid TacheId,
    string TacheTitre,
    DateTime Le,
    string Type,
    string Libelle,
    string? Auteur,
    string? Texte);

/// <summary>Détail d'une tâche + étapes + historique.</summary>
public record TacheDetailDto(
    TacheDto Tache,
    IReadOnlyList<TacheEtapeDto> Etapes,
    IReadOnlyList<TacheEvenementDto> Historique);

/// <summary>Demande de mes tâches.</summary>
public record MesTachesRequest;

/// <summary>Mes tâches + briefing.</summary>
public record MesTachesDto(
    string Briefing,
    IReadOnlyList<TacheDto> Taches);

/// <summary>Demande du fil de suivi des tâches.</summary>
public record TachesSuiviRequest(int Jours = 0);
