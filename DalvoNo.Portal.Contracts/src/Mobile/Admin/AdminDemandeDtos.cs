/*
 * Declares immutable positional records with no logic of their own, used as request bodies and
 * response payloads for admin handling of demandes; the list record pairs a page of demand records
 * with a separate count.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminInviterDelegueRequest(
    string Adresse,
    string Nom);

/// <summary>
/// Statut is always present, while Resultat and ClotureeLeUtc are nullable, so a record can carry a
/// status with no result or close time.
/// </summary>
public record AdminDemandeDto(
    int                     Id,
    Guid                    PharmacieId,
    string                  Pharmacie,
    string?                 Telephone,
    string?                 Email,
    string?                 Wilaya,
    string?                 Produit,
    string?                 Grossiste,
    string?                 Message,
    int                     Quantite,
    string?                 Conditions,
    decimal?                MontantEstime,
    int                     UnitesGratuitesEstimees,
    AdminStatutDemande      Statut,
    AdminResultatDemande?   Resultat,
    DateTime                CreeLeUtc,
    DateTime?               ClotureeLeUtc,
    string?                 TraiteePar,
    bool                    Urgente,
    string?                 NoteGrossiste);

public record AdminDemandeListeDto(
    int                       NbNouvelles,
    AdminPage<AdminDemandeDto> Page);

/// <summary>
/// Carries only the result; this record holds no close time or actor.
/// </summary>
public record AdminDemandeClotureRequest(
    AdminResultatDemande Resultat);
