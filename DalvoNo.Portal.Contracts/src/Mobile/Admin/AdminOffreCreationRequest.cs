/*
 * Immutable record carrying GrossisteId, a title and a DateOnly start and end for offer creation.
 */
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Portal.Contracts.Mobile.Admin
{
    public record AdminOffreCreationRequest(
        int GrossisteId,
        string Titre,
        DateOnly DateDebut,
        DateOnly DateFin
    );
}
