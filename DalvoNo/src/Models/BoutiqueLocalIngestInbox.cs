/*
 * Local storage for online shop orders. CommandeBoutiqueEntranteSet holds one received order, with
 * its lines as JSON and a local status. BoutiqueOutboxSet queues operations about an order,
 * matched by CommandeId, to be sent back, with an attempt count, a processing time and the last
 * error. A new incoming order starts as NonIntegree, with RecueLe and ModifieLe set to the moment
 * the instance is built.
 */
using System;

namespace DalvoNo.Models
{
    /// <summary>
    /// Each member has an explicit number, so renumbering would change the meaning of any status
    /// already saved as its number.
    /// </summary>
    public enum StatutCommandeBoutiqueLocal
    {
        NonIntegree = 0,
        IntegreePendingHonoree = 1,
        LiveraisonProposee = 2,
        Finalisee = 3,
        Annulee = 4,
        Archivee = 5,
        // Appended: the statuses the shop screen (CommandesEnLigneViewModel) moves a request through.
        Confirmee = 6,
        Preparee = 7,
        Expediee = 8,
        Injoignable = 9,
    }

    /// <summary>
    /// Members have no explicit values, so their numbers follow declaration order, and inserting
    /// one shifts every member after it.
    /// </summary>
    public enum TypeOperationBoutique
    {
        AccuserReception,
        Honoree,
        LiveraisonProposee,
        Finalisee,
        Annulee,
        Archivee,
    }

    public class CommandeBoutiqueEntranteSet
    {
        public Guid Id { get; set; }
        public string? Numero { get; set; }
        public string? NomClient { get; set; }
        public string? Telephone { get; set; }
        public string? Wilaya { get; set; }
        public string? Commune { get; set; }
        public string? Adresse { get; set; }
        public string? Note { get; set; }
        public ModeRemiseBoutiqueLocal ModeRemise { get; set; }
        public decimal MontantIndicatif { get; set; }
        /// <summary>
        /// The order lines are kept as a single JSON text rather than as child rows.
        /// </summary>
        public string? LignesJson { get; set; }
        public StatutCommandeBoutiqueLocal StatutLocal { get; set; } = StatutCommandeBoutiqueLocal.NonIntegree;
        public DateTime RecueLe { get; set; } = DateTime.Now;
        public DateTime ModifieLe { get; set; } = DateTime.Now;
        public long? SortieVenteLibreSetId { get; set; }
    }

    public class BoutiqueOutboxSet
    {
        public int Id { get; set; }
        /// <summary>Identifiant de l'opération. Une retente =
        /// même OperationId.</summary>
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public Guid CommandeId { get; set; }
        public TypeOperationBoutique TypeOperation { get; set; }
        public string? PayloadJson { get; set; }
        /// <summary>
        /// The attempt count starts at zero, and TraiteLe and Erreur stay null until some code sets
        /// them.
        /// </summary>
        public int Tentatives { get; set; }
        public DateTime CreeLe { get; set; } = DateTime.Now;
        public DateTime? TraiteLe { get; set; }
        public string? Erreur { get; set; }
    }
}
