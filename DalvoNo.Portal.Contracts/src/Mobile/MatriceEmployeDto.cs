/*
 * Immutable record splitting one employee's revenue into medicament, parapharmacie and ingredient
 * amounts.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record MatriceEmployeDto(
    string Employe,
    decimal CaMedicament,
    decimal CaParapharmacie,
    decimal CaIngredient);
