namespace DalvoNo.Models
{
    /// <summary>
    /// Conditions commerciales par grossiste. Grid-friendly :
    /// setters directs.
    /// </summary>
    public class ConditionGrossisteSet
    {
        public Guid FournisseurId { get; set; }

        /// <summary>
        /// Minimum order amount accepted by this wholesaler.
        /// </summary>
        public decimal MinimumCommande { get; set; }
        public DateTime DateModification { get; set; }
    }
}
