/*
 * Flat list-row shape for a DCI, filled field by field by the projector in DCIViewModel:
 * identifier, code, name, administration mode and four regulatory flags.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.DCIs
{
    public class DCIDto : IPKable<int>
    {
        /// <summary>
        /// The consult command uses this Id to reload the full DCI entity and to page its linked
        /// medicines.
        /// </summary>
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Nom { get; set; }
        public ModeAdministration ModeAdministration { get; set; }
        public bool EstStupefiant { get; set; }
        public bool EstPsychotrope { get; set; }
        public bool NecessiteOrdonnance { get; set; }
        public bool ValidePharmacien { get; set; }
    }
}
