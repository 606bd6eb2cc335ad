/*
 * Result record that returns only the integer Id of the created offer.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin
{
    public record AdminOffreCreeeDto(int Id);
}
