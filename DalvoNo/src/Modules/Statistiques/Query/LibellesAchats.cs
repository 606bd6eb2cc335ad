/*
 * Maps axes, measures, document codes and manufacturer ids to French display labels. An unknown
 * axis shows "— aucun —" and an unknown measure falls back to "Achats nets". An unknown document
 * code is shown as it is, and a null code is shown as a dash.
 */
namespace DalvoNo.Modules.Statistiques.Query
{
    public static class LibellesAchats
    {
        public static string NomAxe(DimensionAchat dim) => dim switch
        {
            DimensionAchat.Temps => "Période",
            DimensionAchat.Fournisseur => "Fournisseur",
            DimensionAchat.CategorieProduit => "Type de produit",
            DimensionAchat.Piece => "Type de pièce",
            DimensionAchat.Fabricant => "Laboratoire",
            _ => "— aucun —",
        };

        public static string NomMesure(MesureAchat m) => m switch
        {
            MesureAchat.Net => "Achats nets",
            MesureAchat.TotalHt => "Achats HT",
            MesureAchat.Tva => "TVA déductible",
            MesureAchat.TotalTtc => "Achats TTC (avant remises)",
            MesureAchat.Remise => "Remises obtenues",
            MesureAchat.Quantite => "Quantité achetée",
            MesureAchat.NbLignes => "Lignes d'achat",
            _ => "Achats nets",
        };

        public static string Piece(string? code) => code switch
        {
            "Facture" => "Facture",
            "BL" => "Bon de livraison",
            "Avoir" => "Avoir",
            "RemiseFinanciere" => "Remise financière",
            "Inconnue" => "Pièce supprimée",
            _ => code ?? "—",
        };

        /// <summary>
        /// A null id gives "Sans laboratoire". An id that is missing from the map, or whose name is
        /// blank, gives a numbered label, so id 12 shows as "Laboratoire #12".
        /// </summary>
        public static string Fabricant(int? id, IReadOnlyDictionary<int, string>? noms)
        {
            if (id is null) return "Sans laboratoire";
            return noms is not null && noms.TryGetValue(id.Value, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n : $"Laboratoire #{id.Value}";
        }
    }
}
