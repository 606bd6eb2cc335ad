/*
 * Immutable record pairing an employee name with their sale count and count of mixed sales.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record CrossSellEmployeDto(
    string Employe,
    int NbVentes,
    int NbMixtes);
