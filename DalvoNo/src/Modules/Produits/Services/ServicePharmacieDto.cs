/*
 * Flat row for a pharmacy service: integer key, required name, optional description and price.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Produits.Services;

public class ServicePharmacieDto : IPKable<int>
{
    public int Id { get; set; }
    public string Nom { get; set; } = null!;
    public string? Description { get; set; }
    public decimal Prix { get; set; }
}
