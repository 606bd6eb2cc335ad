/*
 * Positional records that carry statistics for recurring clients and employee performance data as
 * immutable values with compiler-generated value equality.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Record equality compares the two lists by reference, so two instances with equal list contents
/// are unequal.
/// </summary>
public record ClientsChroniquesStatsDto(
    string MoisLabel,
    int SeuilJours,
    IReadOnlyList<ClientChroniqueDto> Patients,
    IReadOnlyList<ProduitChroniqueDto> Produits,
    decimal QteTotale);

/// <summary>
/// Every filter is nullable and defaults to null, so `new PerfEmployeRequest()` is valid.
/// </summary>
public record PerfEmployeRequest(int? EmployeId = null, DateOnly? Du = null, DateOnly? Au = null);

public record PerfEmployeChoixDto(int Id, string Nom);

public record PerfEmployeKpisDto(
    decimal CA, decimal Marge, decimal CoutAchat, decimal Unites, int NbVentes, int NbLignes);

public record PerfEmployeMoisDto(int Cle, string Label, decimal Valeur);

public record PerfEmployeCategorieDto(
    string Categorie, decimal CA, decimal Marge, int NbVentes, double Pct);
