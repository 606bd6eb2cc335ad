/*
 * Flat row of identity, address, phone, three amounts and an active flag, keyed by an int Id
 * through IPKable.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Clients;

public class ClientJournalEntity : IPKable<int>
{
    public int     Id             { get; set; }
    public string? Nom            { get; set; }
    public string? DateNaissance  { get; set; }
    public string? NSS            { get; set; }
    public string? Rang           { get; set; }
    public string? Telephone      { get; set; }
    /// <summary>
    /// Solde, CarteSolde and SoldeInitial are separate stored values; nothing here derives one from
    /// another.
    /// </summary>
    public decimal Solde          { get; set; }
    public decimal CarteSolde     { get; set; }
    public decimal SoldeInitial   { get; set; }
    public bool    Actif          { get; set; }
    public string? Prenom         { get; set; }
    public string? Adresse        { get; set; }
}
