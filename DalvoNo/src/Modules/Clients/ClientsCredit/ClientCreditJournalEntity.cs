/*
 * Holds one row of a client credit journal, keyed by an integer Id through IPKable, with the
 * client's text fields and three decimal balance amounts.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Clients.ClientsCredit
{
    public class ClientCreditJournalEntity : IPKable, IPKable<int>
    {
        public int Id { get; set; }
        public string? NSS { get; set; }
        public string? Rang { get; set; }
        public string? NomPrenom { get; set; }
        public decimal SoldeClient { get; set; }
        public decimal SoldeCarte { get; set; }
        public decimal SoldeFamille { get; set; }
        public string? Telephone { get; set; }
    }
}
