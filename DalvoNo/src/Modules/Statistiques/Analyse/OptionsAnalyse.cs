/*
 * Supplies the dashboard's dropdown choices as value and French label pairs for measures, time
 * granularities and axes. Each property is an expression-bodied getter, so every read builds a new
 * list, and a caller that edits its copy leaves the next caller's list unchanged. The order of the
 * entries in each list is the order in which the choices appear.
 */
using DalvoNo.Modules.Statistiques.Query;

namespace DalvoNo.Modules.Statistiques.Analyse;

/// <summary>
/// Options des listes déroulantes du tableau de bord — libellés en français.
/// </summary>
internal static class OptionsAnalyse
{
    /// <summary>
    /// Ten measures, each offered once; the labels of CaEncaisse and BeneficeTotal spell out that
    /// they add the majoration and FAE amounts.
    /// </summary>
    public static List<OptionListe<MesureCube>> Mesures => new()
    {
        new() { Valeur = MesureCube.CA, Libelle = "Chiffre d'affaires" },
        new() { Valeur = MesureCube.CaEncaisse, Libelle = "CA encaissé (avec majoration et FAE)" },
        new() { Valeur = MesureCube.Benefice, Libelle = "Bénéfice" },
        new() { Valeur = MesureCube.BeneficeTotal, Libelle = "Bénéfice total (avec majoration et FAE)" },
        new() { Valeur = MesureCube.CoutAchat, Libelle = "Coût d'achat" },
        new() { Valeur = MesureCube.Unites, Libelle = "Unités vendues" },
        new() { Valeur = MesureCube.NbLignes, Libelle = "Lignes de vente" },
        new() { Valeur = MesureCube.CaSansUg, Libelle = "CA sans UG" },
        new() { Valeur = MesureCube.CaUg, Libelle = "CA des UG (unités gratuites)" },
        new() { Valeur = MesureCube.BoitesUg, Libelle = "Boîtes UG vendues" },
    };

    /// <summary>
    /// Ordered from the finest period, the day, to the coarsest, the year.
    /// </summary>
    public static List<OptionListe<Granularite>> Granularites => new()
    {
        new() { Valeur = Granularite.Jour, Libelle = "Par jour" },
        new() { Valeur = Granularite.Semaine, Libelle = "Par semaine" },
        new() { Valeur = Granularite.Mois, Libelle = "Par mois" },
        new() { Valeur = Granularite.Trimestre, Libelle = "Par trimestre" },
        new() { Valeur = Granularite.Annee, Libelle = "Par année" },
    };

    /// <summary>
    /// Aucune comes last, as the entry for leaving an axis without any dimension.
    /// </summary>
    public static List<OptionListe<DimensionCube>> Axes => new()
    {
        new() { Valeur = DimensionCube.Temps, Libelle = "Période" },
        new() { Valeur = DimensionCube.Canal, Libelle = "Type de vente" },
        new() { Valeur = DimensionCube.Organisme, Libelle = "Organisme" },
        new() { Valeur = DimensionCube.CategorieProduit, Libelle = "Type de produit" },
        new() { Valeur = DimensionCube.OrigineDocument, Libelle = "Origine du lot" },
        new() { Valeur = DimensionCube.Fournisseur, Libelle = "Fournisseur" },
        new() { Valeur = DimensionCube.Aucune, Libelle = "— aucun —" },
    };
}
