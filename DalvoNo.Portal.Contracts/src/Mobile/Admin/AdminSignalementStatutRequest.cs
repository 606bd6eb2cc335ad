namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Body de POST /api/admin/signalements/{id}/statut.</summary>
public record AdminSignalementStatutRequest(
    AdminSignalementStatut Statut,
    string? NoteAdmin);
