/*
 * Plain data carrier for a NomMarque record: an int key, a name, an optional manufacturer id, a
 * princeps flag and a description.
 */
namespace DalvoNo.Modules.NomMarques
{
    public class NomMarqueDto : DalvoNo.Core.Abstractions.IPKable, DalvoNo.Core.Abstractions.IPKable<int>
    {
        public int Id { get; set; }
        public string Nom { get; set; }
        public int? FabricantId { get; set; }
        public bool EstPrinceps { get; set; }
        public string Description { get; set; }
    }
}
