/*
 * Data record keyed by an integer Id via IPKable<int>; quantity and duration are stored as free
 * text.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Clients;

public class ClientTraitementEntity : IPKable<int>
{
    public int Id { get; set; }
    public string? CodeDCI { get; set; }
    public string? Dci { get; set; }
    public string? Qte { get; set; }
    public string? Duree { get; set; }
    public int NumAffection { get; set; }
}
