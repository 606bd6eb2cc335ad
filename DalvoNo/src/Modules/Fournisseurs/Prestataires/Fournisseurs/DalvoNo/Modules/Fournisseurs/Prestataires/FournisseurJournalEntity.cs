/*
 * Flat record of a supplier keyed by a Guid, carrying its name, phone, address, supplier type and
 * creation time.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires;

public class FournisseurJournalEntity : IPKable<Guid>
{
	public Guid Id { get; set; }
	public string? Nom { get; set; }
	public string? Telephone { get; set; }
	public string? Adresse { get; set; }
	public TypeFournisseur Type { get; set; }
	public DateTime CreatedAt { get; set; }
}
