/*
 * Holds a sales invoice as a bindable record. Each property has a backing field set through
 * Prism's SetProperty, so a notification is raised only when the value differs from the stored
 * one. Nothing here derives one value from another or validates any field; amounts, numbering and
 * printing state are all assigned from outside. The links to the sale, client and employee are
 * each kept as a key plus a navigation property, and the class does nothing to keep each pair in
 * agreement.
 */
using System;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;

namespace DalvoNo.Models;

public class FactureVenteSet : BindableBase, IPKable, IPKable<int>
{
    private int _id;
    private string? _numeroFacture;
    private int _numeroOrdre;
    private int _annee;
    private int _sortieVenteLibreId;
    private SortieVenteLibreSet? _sortieVenteLibre;
    private int? _clientSetId;
    private ClientSet? _clientSet;
    private int? _employeId;
    private EmployeSet? _employe;
    private string? _nomClient;
    private string? _adresseClient;
    private string? _nifClient;
    private string? _nisClient;
    private string? _rcClient;
    private string? _aiClient;
    private ModeReglementFacture _modeReglement;
    private string? _numeroCheque;
    private string? _banqueCheque;
    private decimal _montantExonere;
    private decimal _montantHT;
    private decimal _tauxTVA;
    private decimal _montantTVA;
    private decimal _montantTTC;
    private decimal _montantTimbre;
    private string? _conditionsReglement;
    private DateTime _dateFacture;
    private bool _isImprimee;
    private DateTime? _dateImpression;
    private string? _observation;

    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    [SearchUI("N° facture")]
    public string? NumeroFacture
    {
        get => _numeroFacture;
        set => SetProperty(ref _numeroFacture, value);
    }

    /// <summary>
    /// NumeroOrdre and Annee are stored separately from NumeroFacture; no rule here ties the three
    /// together or checks their range.
    /// </summary>
    public int NumeroOrdre
    {
        get => _numeroOrdre;
        set => SetProperty(ref _numeroOrdre, value);
    }

    public int Annee
    {
        get => _annee;
        set => SetProperty(ref _annee, value);
    }

    /// <summary>
    /// Unlike the client and employee keys below, this key is non-nullable, so it holds 0 until
    /// assigned.
    /// </summary>
    public int SortieVenteLibreId
    {
        get => _sortieVenteLibreId;
        set => SetProperty(ref _sortieVenteLibreId, value);
    }

    public virtual SortieVenteLibreSet? SortieVenteLibre
    {
        get => _sortieVenteLibre;
        set => SetProperty(ref _sortieVenteLibre, value);
    }

    public int? ClientSetId
    {
        get => _clientSetId;
        set => SetProperty(ref _clientSetId, value);
    }

    public virtual ClientSet? ClientSet
    {
        get => _clientSet;
        set => SetProperty(ref _clientSet, value);
    }

    public int? EmployeId
    {
        get => _employeId;
        set => SetProperty(ref _employeId, value);
    }

    public virtual EmployeSet? Employe
    {
        get => _employe;
        set => SetProperty(ref _employe, value);
    }

    /// <summary>
    /// The client details are the invoice's own text fields next to the ClientSet navigation.
    /// Assigning ClientSet does not refill them, and each one may stay null.
    /// </summary>
    [SearchUI("Nom client")]
    public string? NomClient
    {
        get => _nomClient;
        set => SetProperty(ref _nomClient, value);
    }

    public string? AdresseClient
    {
        get => _adresseClient;
        set => SetProperty(ref _adresseClient, value);
    }

    public string? NIFClient
    {
        get => _nifClient;
        set => SetProperty(ref _nifClient, value);
    }

    public string? NISClient
    {
        get => _nisClient;
        set => SetProperty(ref _nisClient, value);
    }

    public string? RCClient
    {
        get => _rcClient;
        set => SetProperty(ref _rcClient, value);
    }

    public string? AIClient
    {
        get => _aiClient;
        set => SetProperty(ref _aiClient, value);
    }

    public ModeReglementFacture ModeReglement
    {
        get => _modeReglement;
        set => SetProperty(ref _modeReglement, value);
    }

    /// <summary>
    /// The cheque details are optional plain fields; nothing checks them against ModeReglement.
    /// </summary>
    public string? NumeroCheque
    {
        get => _numeroCheque;
        set => SetProperty(ref _numeroCheque, value);
    }

    public string? BanqueCheque
    {
        get => _banqueCheque;
        set => SetProperty(ref _banqueCheque, value);
    }

    /// <summary>
    /// No relation between the amounts is enforced here. MontantTVA and MontantTTC are not computed
    /// from MontantHT and TauxTVA, and MontantExonere and MontantTimbre are stored on their own.
    /// </summary>
    public decimal MontantExonere
    {
        get => _montantExonere;
        set => SetProperty(ref _montantExonere, value);
    }

    public decimal MontantHT
    {
        get => _montantHT;
        set => SetProperty(ref _montantHT, value);
    }

    public decimal TauxTVA
    {
        get => _tauxTVA;
        set => SetProperty(ref _tauxTVA, value);
    }

    public decimal MontantTVA
    {
        get => _montantTVA;
        set => SetProperty(ref _montantTVA, value);
    }

    public decimal MontantTTC
    {
        get => _montantTTC;
        set => SetProperty(ref _montantTTC, value);
    }

    public decimal MontantTimbre
    {
        get => _montantTimbre;
        set => SetProperty(ref _montantTimbre, value);
    }

    public string? ConditionsReglement
    {
        get => _conditionsReglement;
        set => SetProperty(ref _conditionsReglement, value);
    }

    /// <summary>
    /// Has no initializer, so a new instance holds DateTime.MinValue until a date is set.
    /// </summary>
    [SearchUI("Date facture")]
    public DateTime DateFacture
    {
        get => _dateFacture;
        set => SetProperty(ref _dateFacture, value);
    }

    /// <summary>
    /// IsImprimee and DateImpression are set independently; nothing makes one follow the other.
    /// </summary>
    public bool IsImprimee
    {
        get => _isImprimee;
        set => SetProperty(ref _isImprimee, value);
    }

    public DateTime? DateImpression
    {
        get => _dateImpression;
        set => SetProperty(ref _dateImpression, value);
    }

    public string? Observation
    {
        get => _observation;
        set => SetProperty(ref _observation, value);
    }
}
