/*
 * Holds one partner pharmacy: contact and identification fields, an opening balance, stored
 * exchange totals and the collections of exchanges received from and sent to it. Every setter
 * except CodeSelvaZo's goes through Prism's SetProperty, which raises PropertyChanged only when
 * the new value differs from the old one. The class computes nothing itself; the balances are read
 * and written as plain values.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;

namespace DalvoNo.Models;

/// <summary>
/// Implements IActivable through Actif, which starts true, so a newly created partner counts as
/// active until it is cleared.
/// </summary>
public class PharmaciePartenaireSet : BindableBase, IPKable<int>, IActivable
{
    private int _id;
    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    private string _nom;
    /// <summary>
    /// Nom, Telephone1 and Adresse are the only fields tagged SearchUI, and Nom alone gives it a
    /// display name, "Pharmacie".
    /// </summary>
    [SearchUI(DisplayName = "Pharmacie")]
    public string Nom
    {
        get => _nom;
        set => SetProperty(ref _nom, value);
    }

    private string _telephone1;
    [SearchUI]
    public string Telephone1
    {
        get => _telephone1;
        set => SetProperty(ref _telephone1, value);
    }

    private string _telephone2;
    public string Telephone2
    {
        get => _telephone2;
        set => SetProperty(ref _telephone2, value);
    }

    private string _adresse;
    [SearchUI]
    public string Adresse
    {
        get => _adresse;
        set => SetProperty(ref _adresse, value);
    }

    private string _email;
    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    private string _rc;
    public string RC
    {
        get => _rc;
        set => SetProperty(ref _rc, value);
    }

    private string _ai;
    public string AI
    {
        get => _ai;
        set => SetProperty(ref _ai, value);
    }

    private string _nif;
    public string NIF
    {
        get => _nif;
        set => SetProperty(ref _nif, value);
    }

    private string _nis;
    public string NIS
    {
        get => _nis;
        set => SetProperty(ref _nis, value);
    }

    private string _rib;
    public string RIB
    {
        get => _rib;
        set => SetProperty(ref _rib, value);
    }

    private bool _actif = true;
    public bool Actif
    {
        get => _actif;
        set => SetProperty(ref _actif, value);
    }

    /// <summary>
    /// Opening balance, the starting point of SoldeGlobal before any exchange is counted.
    /// </summary>
    private decimal _soldeInitial;
    public decimal SoldeInitial
    {
        get => _soldeInitial;
        set => SetProperty(ref _soldeInitial, value);
    }

    /// <summary>
    /// Stored totals, kept by the database from the received and sent exchanges' TotalNet
    /// (migration SoldesFournisseursPharmaciesPartenaires).
    /// </summary>
    private decimal _totalEchangeRecus;
    public decimal TotalEchangeRecus
    {
        get => _totalEchangeRecus;
        set => SetProperty(ref _totalEchangeRecus, value);
    }

    private decimal _totalEchangeEnvoyes;
    public decimal TotalEchangeEnvoyes
    {
        get => _totalEchangeEnvoyes;
        set => SetProperty(ref _totalEchangeEnvoyes, value);
    }

    /// <summary>
    /// Stored like the totals above: SoldeInitial + TotalEchangeRecus − TotalEchangeEnvoyes.
    /// </summary>
    private decimal _soldeGlobal;
    /// <summary>
    /// Worked example: SoldeInitial 1 000, TotalEchangeRecus 500 and TotalEchangeEnvoyes 200 give 1
    /// 300. Setting SoldeGlobal here does not touch the three inputs, and changing them does not
    /// update it.
    /// </summary>
    public decimal SoldeGlobal
    {
        get => _soldeGlobal;
        set => SetProperty(ref _soldeGlobal, value);
    }

    private decimal _seuilDifference;
    public decimal SeuilDifference
    {
        get => _seuilDifference;
        set => SetProperty(ref _seuilDifference, value);
    }

    /// <summary>
    /// Set from DateTime.Now, in local time, when the object is constructed; any value assigned
    /// afterwards, such as one loaded from storage, replaces it.
    /// </summary>
    private DateTime _createdAt = DateTime.Now;
    public DateTime CreatedAt
    {
        get => _createdAt;
        set => SetProperty(ref _createdAt, value);
    }

    /// <summary>
    /// Null until the partner is linked to the portal. CodeSelvaZo, just below, is an auto-property
    /// and raises no change notification, unlike this one.
    /// </summary>
    private Guid? _portalPharmacieId;
    public Guid? PortalPharmacieId
    {
        get => _portalPharmacieId;
        set => SetProperty(ref _portalPharmacieId, value);
    }

    /// <summary>Code SelvaZo de l'officine partenaire, pour l'apparier au portail quand elle n'y est pas encore liée.</summary>
    public string? CodeSelvaZo { get; set; }

    /// <summary>
    /// Neither collection has an initializer, so both are null on a new instance until something
    /// assigns them.
    /// </summary>
    private ICollection<EntreesEchangeRecuSet> _entreesEchangeRecuSets;
    public ICollection<EntreesEchangeRecuSet> EntreesEchangeRecuSets
    {
        get => _entreesEchangeRecuSets;
        set => SetProperty(ref _entreesEchangeRecuSets, value);
    }

    private ICollection<SortieEchangeEnvoyeSet> _sortieEchangeEnvoyeSets;
    public ICollection<SortieEchangeEnvoyeSet> SortieEchangeEnvoyeSets
    {
        get => _sortieEchangeEnvoyeSets;
        set => SetProperty(ref _sortieEchangeEnvoyeSets, value);
    }
}
