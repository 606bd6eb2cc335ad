/*
 * One client treatment line: DCI code, quantity and duration kept as text, plus an affection
 * number.
 */
namespace DalvoNo.Models
{
    public class ClientTraitementSet
    {
        public int ClientSetId { get; set; }
        public string? CodeDCI { get; set; }
        public string? Qte { get; set; }
        public string? Duree { get; set; }
        public int NumAffection { get; set; }
    }
}
