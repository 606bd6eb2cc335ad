/*
 * Flat row for a regularisation journal list, carrying the Id required by IPKable, creator and
 * modifier display text, motive and net total.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.Regularisation;

public class RegularisationJournalEntry : IPKable
{
    public int Id { get; set; }
    public DateTime DateEntree { get; set; }
    public string Employe { get; set; }
    public DateTime CreatedAt { get; set; }
    public string ModifieParAffichage { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public string Motif { get; set; }
    public decimal TotalNet { get; set; }
}
