using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

/// <summary>
/// Ligne de service de pharmacie portée au niveau vente libre (sans ordonnance).
/// Reprend le prix du service au moment de la saisie.
/// </summary>
public class LigneServiceVenteLibreSet : BindableBase, IPKable
{
    private int id;
    /// <summary>
    /// Identifiant primaire de la ligne.
    /// </summary>
    public int Id { get => id; set => SetProperty(ref id, value); }

    private int sortieVenteLibreSetId;
    /// <summary>
    /// Référence à la vente libre (<see cref="SortieVenteLibreSet.Id"/>) concernée.
    /// </summary>
    public int SortieVenteLibreSetId { get => sortieVenteLibreSetId; set => SetProperty(ref sortieVenteLibreSetId, value); }

    private int servicePharmacieSetId;
    /// <summary>
    /// Référence au service de pharmacie (<see cref="ServicePharmacieSet.Id"/>) sélectionné.
    /// </summary>
    public int ServicePharmacieSetId { get => servicePharmacieSetId; set => SetProperty(ref servicePharmacieSetId, value); }

    /// <summary>
    /// The name starts as an empty string and can override the catalogue service's name.
    /// </summary>
    private string nom = string.Empty;
    /// <summary>
    /// Nom libre saisi pour le service (override possible du nom du catalogue).
    /// </summary>
    public string Nom { get => nom; set => SetProperty(ref nom, value); }

    private decimal prixUnitaire;
    /// <summary>
    /// Prix unitaire appliqué au service dans cette vente libre.
    /// </summary>
    public decimal PrixUnitaire
    {
        get => prixUnitaire;
        // Total has no field, so each change of price or quantity must raise it. Total is always
        // raised, even when the value is the same.
        set { SetProperty(ref prixUnitaire, value); RaisePropertyChanged(nameof(Total)); }
    }

    /// <summary>
    /// The default quantity is 1, so a newly added line is worth exactly its unit price, for
    /// example 1 × 20 = 20.
    /// </summary>
    private int quantite = 1;
    /// <summary>
    /// Quantité de service portée dans la vente libre.
    /// </summary>
    public int Quantite
    {
        get => quantite;
        set { SetProperty(ref quantite, value); RaisePropertyChanged(nameof(Total)); }
    }

    /// <summary>
    /// Montant total auto = Quantite × PrixUnitaire.
    /// </summary>
    public decimal Total => PrixUnitaire * Quantite;

    /// <summary>
    /// Vente libre à laquelle la ligne est rattachée.
    /// </summary>
    public virtual SortieVenteLibreSet SortieVenteLibre { get; set; }

    /// <summary>
    /// Service de pharmacie associé (catalogue source).
    /// </summary>
    public virtual ServicePharmacieSet ServicePharmacie { get; set; }
}
