namespace DalvoNo.Modules.DCIs
{
    /// <summary>DTO léger SQL-projeté pour la liste des médicaments par DCI (évite materialisation complète)</summary>
    public class DciMedicamentDto
    {
        /// <summary>
        /// Filled only by the SQL projection in DCIViewModel, so adding a field here needs the
        /// matching Select.
        /// </summary>
        public string NomCommercial { get; set; } = string.Empty;
        public string? Dosage { get; set; }
        public string? CodeBarre { get; set; }
        public decimal QteStock { get; set; }
        public bool EstGenerique { get; set; }
        public bool Remboursable { get; set; }
    }
}
