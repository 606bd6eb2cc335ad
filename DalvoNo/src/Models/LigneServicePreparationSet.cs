using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

/// <summary>
/// Ligne de service de pharmacie portée au niveau préparation. Même idée que
/// <see cref="LigneServiceVenteLibreSet"/> pour les ventes libres, mais appliquée
/// à une préparation ordonnance.
/// </summary>
public class LigneServicePreparationSet : BindableBase, IPKable
{
    private int id;
    /// <summary>
    /// Identifiant primaire de la ligne de service rattachée à la préparation.
    /// </summary>
    public int Id { get => id; set => SetProperty(ref id, value); }

    private int preparationId;
    /// <summary>
    /// Référence à la préparation de vente (<see cref="Preparation.Id"/>) concernée.
    /// </summary>
    public int PreparationId { get => preparationId; set => SetProperty(ref preparationId, value); }

    private int servicePharmacieSetId;
    /// <summary>
    /// Référence au service de pharmacie (<see cref="ServicePharmacieSet.Id"/>) sélectionné.
    /// </summary>
    public int ServicePharmacieSetId { get => servicePharmacieSetId; set => SetProperty(ref servicePharmacieSetId, value); }

    /// <summary>
    /// The name is empty by default rather than null. It can differ from the catalogue service's
    /// name.
    /// </summary>
    private string nom = string.Empty;
    /// <summary>
    /// Nom libre saisi pour le service (override possible du nom du catalogue).
    /// </summary>
    public string Nom { get => nom; set => SetProperty(ref nom, value); }

    private decimal prixUnitaire;
    /// <summary>
    /// Prix unitaire appliqué au service dans cette préparation.
    /// </summary>
    public decimal PrixUnitaire
    {
        get => prixUnitaire;
        // Total is computed and has no field, so both of its factors raise it. It is raised even
        // when SetProperty did not change anything.
        set { SetProperty(ref prixUnitaire, value); RaisePropertyChanged(nameof(Total)); }
    }

    /// <summary>
    /// The quantity is 1 by default, so a newly added service is counted once. Total is then equal
    /// to the unit price, for example 1 × 30 = 30.
    /// </summary>
    private int quantite = 1;
    /// <summary>
    /// Quantité de service portée à l'ordonnance.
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
    /// Préparation à laquelle la ligne est rattachée.
    /// </summary>
    public virtual Preparation Preparation { get; set; }

    /// <summary>
    /// Service de pharmacie associé (catalogue source).
    /// </summary>
    public virtual ServicePharmacieSet ServicePharmacie { get; set; }
}
