using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;

namespace DalvoNo.Models;

/// <summary>
/// Ligne de comptage d'un inventaire physique. Une par (<see cref="InventairesSetId"/>, <see cref="DepotSetId"/>, <see cref="LigneEntreeSetId"/>).
/// En mode <c>MultiDepotParListe</c> il y a une ligne par dépôt comptable pour le même
/// couple (liste, entrée) — d'où la présence de <see cref="DepotSetId"/>.
///
/// <see cref="QteAvant"/> et <see cref="QteApres"/> sont en <c>decimal</c> pour supporter les
/// ventes au poids. <see cref="TotalDiff"/> reprend le même type, pas un <c>int</c> :
/// un comptage vrac de 1.5 kg doit produire un diff de 1.5 kg, pas 1 ou 2 kg.
/// </summary>
public class LigneInventaireSet : BindableBase, IPKable
{
    #region Identification

    private int id;
    /// <summary>
    /// Identifiant primaire de la ligne d'inventaire.
    /// </summary>
    public int Id { get => id; set => SetProperty(ref id, value); }
    #endregion

    #region Refs

    private int inventaireSetId;
    /// <summary>
    /// Référence à l'inventaire parent (<see cref="InventairesSet.Id"/>).
    /// </summary>
    [SearchUI("Id inventaire")]
    public int InventairesSetId { get => inventaireSetId; set => SetProperty(ref inventaireSetId, value); }

    /// <summary>
    /// DepotSetId is part of the line's key, together with the inventory and the stock entry line.
    /// Leaving it out would merge the counts of different depots for the same entry.
    /// </summary>
    private int depotSetId;
    /// <summary>
    /// Dépôt comptabilisé pour cette ligne. Sert en mode multi-dépôt pour avoir
    /// une ligne d'inventaire par couple (liste, produit, dépôt).
    /// </summary>
    public int DepotSetId { get => depotSetId; set => SetProperty(ref depotSetId, value); }

    private int ligneEntreeSetId;
    /// <summary>
    /// Référence à la ligne d'entrée en stock pointée par le mouvement d'inventaire.
    /// </summary>
    public int LigneEntreeSetId { get => ligneEntreeSetId; set => SetProperty(ref ligneEntreeSetId, value); }

    private LigneEntreeSet ligneEntreeSet;
    /// <summary>
    /// Navigation vers la ligne d'entrée. Si <c>null</c> après chargement, la ligne est orpheline.
    /// </summary>
    public LigneEntreeSet LigneEntreeSet
    {
        get => ligneEntreeSet;
        set => SetProperty(ref ligneEntreeSet, value);
    }
    #endregion

    #region Quantités

    private decimal qteAvant;
    /// <summary>
    /// Quantité attendue avant comptage, décimale.
    /// </summary>
    public decimal QteAvant { get => qteAvant; set => SetProperty(ref qteAvant, value); }

    private decimal qteApres;
    /// <summary>
    /// Quantité réellement comptée après comptage, décimale.
    /// </summary>
    public decimal QteApres { get => qteApres; set => SetProperty(ref qteApres, value); }

    /// <summary>
    /// QteDiff and TotalDiff are plain auto-properties. Changing them raises no notification, and
    /// they are not recomputed from QteAvant or QteApres in this class.
    /// </summary>
    [SearchUI("Qte difference")]
    public decimal QteDiff { get; set; }
    #endregion

    #region Valeur + navigations
    /// <summary>
    /// Valeur monétaire des écarts pour cette ligne (en Dh).
    /// </summary>
    public decimal TotalDiff { get; set; }

    private DateTime dateComptage;
    /// <summary>
    /// Date de comptage physique de la ligne.
    /// </summary>
    public DateTime DateComptage { get => dateComptage; set => SetProperty(ref dateComptage, value); }

    private InventairesSet inventairesSet;
    /// <summary>
    /// Inventaire parent auquel appartient cette ligne.
    /// </summary>
    public virtual InventairesSet InventairesSet
    {
        get => inventairesSet;
        set => SetProperty(ref inventairesSet, value);
    }

    private DepotSet depotSet;
    /// <summary>
    /// Dépôt propriétaire de l'inventaire pour lequel cette ligne a été comptée.
    /// </summary>
    public virtual DepotSet DepotSet
    {
        get => depotSet;
        set => SetProperty(ref depotSet, value);
    }
    #endregion
}
