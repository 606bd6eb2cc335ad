/*
 * Holds the output of a statistics cube query and turns internal codes into the labels shown in
 * the interface. CubeResultat gathers grand totals, row and column headers, cells, a series, a
 * breakdown into components and per-dimension ventilations. LibellesDimensions maps stored codes
 * and DimensionCube values to French labels. Unknown codes pass through unchanged and null becomes
 * a dash.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Modules.Statistiques.Query
{
    /// <summary>
    /// One cube value, located by its row and column label strings rather than by position in a
    /// grid.
    /// </summary>
    public class CelluleCube
    {
        public string Ligne { get; set; }
        public string Colonne { get; set; }
        public decimal Valeur { get; set; }
    }

    /// <summary>Composante de la decomposition : un poste avec son montant.</summary>
    public class ComposanteCube
    {
        public string Nom { get; set; }
        public decimal Montant { get; set; }
    }

    /// <summary>Ventilation selon une dimension : pour <c>Dimension</c> une valeur
    /// (avec son libelle), la liste de ses postes.</summary>
    public class VentilationCube
    {
        public string Dimension { get; set; }
        public string Libelle { get; set; }
        public List<ComposanteCube> Postes { get; set; } = new List<ComposanteCube>();
    }

    public class CubeResultat
    {
        public decimal Total { get; set; }
        public decimal TotalCA { get; set; }
        public decimal TotalCoutAchat { get; set; }
        public decimal TotalMarge { get; set; }
        public decimal TotalMajoration { get; set; }
        public decimal TotalFae { get; set; }
        public decimal TotalCaUg { get; set; }
        public int TotalNbLignes { get; set; }
        /// <summary>
        /// These lists and Serie start as empty instances, so a result with no data still exposes
        /// empty collections instead of null.
        /// </summary>
        public List<string> Lignes { get; set; } = new List<string>();
        public List<string> Colonnes { get; set; } = new List<string>();
        public List<CelluleCube> Cellules { get; set; } = new List<CelluleCube>();
        public SerieResultat Serie { get; set; } = new SerieResultat();
        public List<ComposanteCube> Composantes { get; set; } = new List<ComposanteCube>();
        public List<VentilationCube> Ventilations { get; set; } = new List<VentilationCube>();
    }

    /// <summary>Libelles metier des codes internes (anglais en base) affiches dans l'interface.</summary>
    internal static class LibellesDimensions
    {
        /// <summary>
        /// A null code matches none of the constant cases and reaches the discard arm, which
        /// returns the dash. For example, Canal("Chifa") gives "CHIFA", Canal("Autre") returns
        /// "Autre" unchanged, and Canal(null) gives "—". Organisme, Categorie and Origine follow
        /// the same rule.
        /// </summary>
        public static string Canal(string code) => code switch
        {
            "Libre" => "Vente libre",
            "Chifa" => "CHIFA",
            "Preparation" => "Préparation",
            _ => code ?? "—"
        };

        /// <summary>
        /// "CNAS" and "CASNOS" map to themselves. They are listed anyway, alongside the codes that
        /// get a reworded label.
        /// </summary>
        public static string Organisme(string code) => code switch
        {
            "CNAS" => "CNAS",
            "CASNOS" => "CASNOS",
            "Aucun" => "Hors tiers payant",
            "Inconnu" => "Organisme inconnu",
            _ => code ?? "—"
        };

        public static string Categorie(string code) => code switch
        {
            "Medicament" => "Médicament",
            "Parapharmacie" => "Parapharmacie",
            "Ingredient" => "Ingrédient",
            "Inconnu" => "Non classé",
            _ => code ?? "—"
        };

        /// <summary>Libelle d'un identifiant fournisseur : nom resolu depuis le
        /// dictionnaire, sinon <c>"Sans fournisseur"</c> pour l'identifiant vide, ou
        /// <c>"Fournisseur supprime (#&lt;id&gt;)"</c> pour un identifiant sans nom connu.</summary>
        public static string Fournisseur(Guid id, Dictionary<Guid, string> noms) =>
            id == Guid.Empty
                ? "Sans fournisseur"
                : noms != null && noms.TryGetValue(id, out string nom) && !string.IsNullOrWhiteSpace(nom)
                    ? nom
                    : $"Fournisseur supprimé (#{id})";

        /// <summary>
        /// Any enum value not listed here falls to the discard arm and is labelled "— aucun —"
        /// instead of throwing.
        /// </summary>
        public static string NomAxe(DimensionCube dim) => dim switch
        {
            DimensionCube.Temps => "Période",
            DimensionCube.Canal => "Type de vente",
            DimensionCube.Organisme => "Organisme",
            DimensionCube.CategorieProduit => "Type de produit",
            DimensionCube.OrigineDocument => "Origine du lot",
            DimensionCube.Fournisseur => "Fournisseur",
            _ => "— aucun —"
        };

        /// <summary>
        /// Only "Facture" and "BL" are mapped; every other code keeps its own text, and null gives
        /// the dash.
        /// </summary>
        public static string Origine(string code) => code switch
        {
            "Facture" => "Facture",
            "BL" => "Bon de livraison",
            _ => code ?? "—"
        };
    }
}
