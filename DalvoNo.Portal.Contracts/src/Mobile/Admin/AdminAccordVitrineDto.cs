/*
 * Positional record holding a signatory's acceptance data and UTC timestamps; revocation time,
 * author and reason are nullable and may be absent.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminAccordVitrineDto(
    string SignataireNom,
    string SignataireQualite,
    bool EnLigne,
    string PieceReference,
    string VersionContrat,
    bool Reprise,
    bool AJour,
    DateTime AccepteLeUtc,
    string EnregistrePar,
    DateTime? RevoqueLeUtc,
    string? RevoquePar,
    string? MotifRevocation);
