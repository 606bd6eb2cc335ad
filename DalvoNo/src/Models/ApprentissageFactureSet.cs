namespace DalvoNo.Models
{
    /// <summary>
    /// Mémoire apprenante de l'import de factures : vocabulaire des
    /// dépôts/fournisseurs/produits tel qu'il apparaît sur les fichiers
    /// des grossistes. Table PARTAGÉE (sync) : le savoir acquis par un
    /// pharmacien bénéficie à tous les utilisateurs de la centrale.
    /// </summary>
    public class ApprentissageFactureSet
    {
        /// <summary>
        /// Long key because this shared table accumulates rows from every pharmacy.
        /// </summary>
        public long Id { get; set; }
        public string Nature { get; set; } = string.Empty;
        public Guid FournisseurId { get; set; }
        public string Cle { get; set; } = string.Empty;
        public string Valeur { get; set; } = string.Empty;
        /// <summary>
        /// Times this key to value mapping was seen; PremiereFois and DerniereFois bracket those
        /// sightings.
        /// </summary>
        public int Compteur { get; set; }
        public DateTime PremiereFois { get; set; }
        public DateTime DerniereFois { get; set; }
    }
}
