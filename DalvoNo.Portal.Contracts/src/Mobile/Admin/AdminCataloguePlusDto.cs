/*
 * Declares immutable positional records with no behaviour, so each gets init-only properties, a
 * deconstructor and value-based equality from the language.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Pairs two integer counts with a message; Erreur is nullable, so a result may carry no error
/// text.
/// </summary>
public record AdminSelectionResultatDto(int Faits,
                                        int Demandes,
                                        string Message,
                                        string? Erreur);

/// <summary>
/// Ids is exposed as a read-only list interface; the record itself does not check its contents or
/// how they relate to GagnantId.
/// </summary>
public record AdminFusionRequest(Guid GagnantId, IReadOnlyList<Guid> Ids);

public record AdminCatalogueMessageDto(string Message);

/// <summary>
/// Holds eight integer counts; the record enforces no relation among them, such as Actifs plus
/// Supprimes matching Total.
/// </summary>
public record AdminMedicamentStatsDto(int Total,
                                      int Actifs,
                                      int Supprimes,
                                      int Generiques,
                                      int Remboursables,
                                      int SansCnas,
                                      int SansCodeBarre,
                                      int Modifies7Jours);

/// <summary>
/// NomCommercial is the only non-nullable text field; ModifieLeUtc is a nullable DateTime, and the
/// type does not enforce its DateTimeKind.
/// </summary>
public record AdminMedicamentLigneDto(Guid Id,
                                      string NomCommercial,
                                      string? Dosage,
                                      string? Conditionnement,
                                      string? CodeCnas,
                                      string? CodeBarre,
                                      bool Remboursable,
                                      bool EstGenerique,
                                      bool Supprime,
                                      string? Dci,
                                      string? Forme,
                                      string? Fabricant,
                                      string? Marque,
                                      DateTime? ModifieLeUtc,
                                      bool APhoto);
