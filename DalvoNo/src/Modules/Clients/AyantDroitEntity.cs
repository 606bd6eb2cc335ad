/*
 * Plain row of one person's rank, name, birth date, phone, balance and two flags, keyed by an int
 * Id through IPKable.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Clients;

public class AyantDroitEntity : IPKable<int>
{
    public int         Id              { get; set; }
    public string?     Rang            { get; set; }
    public string?     NomPrenom       { get; set; }
    public string?     DateNaissance   { get; set; }
    public string?     Telephone       { get; set; }
    public decimal     Solde           { get; set; }
    public bool        IsAssure        { get; set; }
    public bool        EstLeClientConsulte { get; set; }

    /// <summary>
    /// Computed on each read from IsAssure, so it cannot drift from the flag.
    /// </summary>
    public string Qualite => IsAssure ? "Assuré" : "Ayant droit";
}
