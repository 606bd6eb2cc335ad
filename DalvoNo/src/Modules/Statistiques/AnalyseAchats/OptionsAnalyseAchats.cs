/*
 * Builds the dropdown choices for the purchase analysis screen by pairing each measure and axis
 * value listed here with its display label from LibellesAchats, wrapping each pair in an
 * OptionListe.
 */
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Analyse;
using DalvoNo.Modules.Statistiques.Query;

namespace DalvoNo.Modules.Statistiques.AnalyseAchats;

/// <summary>
/// Options des listes déroulantes de l'écran "Analyse d'achats" : mesures et axes
/// du CubeAchatsQuery partagé, avec leurs libellés.
/// </summary>
internal static class OptionsAnalyseAchats
{
    /// <summary>
    /// Each read builds a new list in the order shown, so a caller can change its copy without
    /// affecting others. Net comes first.
    /// </summary>
    public static List<OptionListe<MesureAchat>> Mesures =>
        new[]
        {
            MesureAchat.Net,
            MesureAchat.TotalHt,
            MesureAchat.Tva,
            MesureAchat.TotalTtc,
            MesureAchat.Remise,
            MesureAchat.Quantite,
            MesureAchat.NbLignes,
        }
        .Select(m => new OptionListe<MesureAchat> { Valeur = m, Libelle = LibellesAchats.NomMesure(m) })
        .ToList();

    /// <summary>
    /// Like Mesures, this builds a new list on every read. Aucune is placed last, after all the
    /// real axes.
    /// </summary>
    public static List<OptionListe<DimensionAchat>> Axes =>
        new[]
        {
            DimensionAchat.Temps,
            DimensionAchat.Fournisseur,
            DimensionAchat.CategorieProduit,
            DimensionAchat.Piece,
            DimensionAchat.Fabricant,
            DimensionAchat.Aucune,
        }
        .Select(d => new OptionListe<DimensionAchat> { Valeur = d, Libelle = LibellesAchats.NomAxe(d) })
        .ToList();
}
