namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Statistiques d'un employé (KPIs + CA mensuel).</summary>
public record PerfEmployeStatsDto(DateOnly Du, DateOnly Au, int EmployeId, string? EmployeNom, IReadOnlyList<PerfEmployeChoixDto> Employes, PerfEmployeKpisDto Kpis, IReadOnlyList<PerfEmployeMoisDto> ChiffreAffairesMensuel, IReadOnlyList<PerfEmployeMoisDto> MargeMensuelle, IReadOnlyList<PerfEmployeCategorieDto> Categories, SyntheseStatDto? Synthese = null);
