/*
 * Request carrying per-officine notification preferences and quiet-hour start and end values.
 */
namespace DalvoNo.Portal.Contracts.Notifications;

public record MajPreferencesRequest(
  IReadOnlyList<PreferencesOfficineDto> Officines,
  int HeureSilenceDebut,
  int HeureSilenceFin);
