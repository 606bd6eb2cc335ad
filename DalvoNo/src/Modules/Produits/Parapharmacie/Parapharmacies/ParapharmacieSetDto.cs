/*
 * Bindable row model for one parapharmacie product, keyed by a Guid Id through IPKable. The
 * identity and descriptive fields are plain auto-properties that raise no change notification. The
 * flags, prices and shop state go through SetProperty, so bound views refresh when they change.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Produits.Parapharmacie.Parapharmacies;

internal class ParapharmacieSetDto : BindableBase, IPKable<Guid>
{
    public Guid Id { get; set; }
    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning; the value stays null
    /// until it is assigned.
    /// </summary>
    public string NomCommercial { get; set; } = null!;
    public string? Fabricant { get; set; }
    public string? CodeBarre { get; set; }
    public string? Categorie { get; set; }
    public string? Attributs { get; set; }
    /// <summary>
    /// Description and QteStock can be set only from within this assembly, and like the other
    /// auto-properties they do not notify bindings.
    /// </summary>
    public string? Description { get; internal set; }
    public decimal QteStock { get; internal set; }

    private bool expirable;
    public bool Expirable
    {
        get => expirable;
        set => SetProperty(ref expirable, value);
    }

    private bool gereLot;
    public bool GereLot
    {
        get => gereLot;
        set => SetProperty(ref gereLot, value);
    }

    /// <summary>
    /// Starts true, so a newly created row counts as active until it is set otherwise.
    /// </summary>
    private bool actif = true;
    public bool Actif
    {
        get => actif;
        set => SetProperty(ref actif, value);
    }

    private int nbUnites;
    public int NbUnites
    {
        get => nbUnites;
        set => SetProperty(ref nbUnites, value);
    }

    private bool enLigne;
    public bool EnLigne
    {
        get => enLigne;
        set => SetProperty(ref enLigne, value);
    }

    private decimal? prixEnLigne;
    public decimal? PrixEnLigne
    {
        get => prixEnLigne;
        set => SetProperty(ref prixEnLigne, value);
    }

    private decimal? margeMinimumPourcent;
    public decimal? MargeMinimumPourcent
    {
        get => margeMinimumPourcent;
        set => SetProperty(ref margeMinimumPourcent, value);
    }

    private string? etatBoutique;
    public string? EtatBoutique
    {
        get => etatBoutique;
        set => SetProperty(ref etatBoutique, value);
    }

    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
