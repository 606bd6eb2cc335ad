/*
 * Parameters for a purchase cube query: a date-key range, granularity and measure, and row and
 * column axes defaulting to supplier by product category. It also holds optional category,
 * document and supplier filters, which are null when unset.
 */
namespace DalvoNo.Modules.Statistiques.Query
{
    public class FiltreCubeAchats
    {
        public int DuDateKey { get; set; }
        public int AuDateKey { get; set; }
        public Granularite Granularite { get; set; } = Granularite.Mois;
        public MesureAchat Mesure { get; set; }

        public DimensionAchat AxeLigne { get; set; } = DimensionAchat.Fournisseur;
        public DimensionAchat AxeColonne { get; set; } = DimensionAchat.CategorieProduit;

        public IReadOnlyList<string>? Categories { get; set; }
        public IReadOnlyList<string>? Pieces { get; set; }
        public IReadOnlyList<Guid>? Fournisseurs { get; set; }
    }
}
