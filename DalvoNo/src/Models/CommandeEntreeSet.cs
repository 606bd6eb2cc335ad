namespace DalvoNo.Models
{
    /// <summary>
    /// Liaison optionnelle 1:0..1 entre une CommandeSet (validée)
    /// et une EntreeSet (réception d'un bon de livraison/facture).
    /// CommandeId est la PK car une commande ne peut avoir qu'une
    /// entrée. L'entrée peut être liée OU libre (pas de ligne ici).
    /// </summary>
    public class CommandeEntreeSet : IEmployeTracable
    {
        /// <summary>
        /// Primary key, so a second entry cannot be linked to the same order.
        /// </summary>
        public Guid CommandeId { get; set; }
        public int EntreeId { get; set; }
        public DateTime DateLiaison { get; set; }

        /// <summary>
        /// Employee who created the link; null when no employee is recorded.
        /// </summary>
        public int? EmployeSetId { get; set; }

        public virtual CommandeSet Commande { get; set; }
        public virtual EntreeSet Entree { get; set; }
    }
}
