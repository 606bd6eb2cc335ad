using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// <para>Ligne d'un plan tarifaire, côté administration : prix exact,
///    prix du poste supplémentaire, durée, quota IA mensuel, indicateurs
///    d'essai, d'activation, de vitrine et de doublon, nombre de features.</para>
/// </summary>
public record AdminPlanLigneDto(
    int Id,
    string Code,
    string Nom,
    decimal PrixDzd,
    decimal? PrixPosteSuppDzd,
    int DureeJours,
    int AiQuotaMensuel,
    bool Essai,
    bool Actif,
    int Ordre,
    bool SurVitrine,
    bool Doublon,
    int NbFeatures);

/// <summary>
/// <para>Liste des plans + le drapeau <see cref="ADesDoublons"/> signalant
///    la présence de plans en doublon.</para>
/// </summary>
public record AdminPlanListeDto(
    IReadOnlyList<AdminPlanLigneDto> Plans,
    bool ADesDoublons);

/// <summary>
/// <para>Saisie d'un plan tarifaire (création ou modification).</para>
/// </summary>
public record AdminPlanSaisieDto(
    string Code,
    string Nom,
    decimal PrixDzd,
    decimal? PrixPosteSuppDzd,
    int DureeJours,
    int AiQuotaMensuel,
    bool Essai,
    bool Actif,
    int Ordre);

/// <summary>
/// <para>Paire valeur/libellé d'une liste déroulante.</para>
/// </summary>
public record AdminPlanChoixDto(string Valeur, string Libelle);
