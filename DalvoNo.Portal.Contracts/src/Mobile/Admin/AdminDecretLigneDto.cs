namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Une ligne de décret : la DCI concernée, son statut et un détail éventuel.</summary>
public record AdminDecretLigneDto(string Dci, AdminDecretStatut Statut, string? Detail);
