/*
 * One aggregated purchase row, stored as public fields: date key, supplier, category,
 * manufacturer, credit-note flag, entry type, quantity, amounts and line count.
 */
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Query
{
    public class LigneAchatCube
    {
        public int DateKey;
        public Guid FournisseurId;
        public string? CategorieProduit;
        public int? FabricantId;
        public bool EstAvoir;
        public TypeEntree? TypeEntree;
        public decimal Qte;
        public decimal TotalHt;
        public decimal TotalTtc;
        public decimal TotalTva;
        public decimal TotalRemise;
        public decimal TotalNet;
        public int NbLignes;
    }
}
