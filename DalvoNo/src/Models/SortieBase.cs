/*
 * Holds the fields shared by the stock exits in this model: the id, the date, the totals and
 * discount flag, the employee and audit links, the portal transfer state and the line collection.
 * Subclasses such as SortieSet add a typed view over LigneSortieSets. Most properties notify
 * through SetProperty, but the audit fields and OperationId are plain auto-properties. The display
 * strings are NotMapped and are computed on read from the navigations or from the transfer status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Searching;
using BrinoVan.DomainModels.Models;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using System.Collections.ObjectModel;

namespace DalvoNo.Models;

public abstract class SortieBase : BindableBase, IPKable, IPKable<int>, IEmployeTracable, IAuditable
{
    private int _id;
    private DateTime _date;
    private decimal _totalSortie;
    private decimal _totalMarge;
    private int? _employeSetId;
    private EmployeSet _employeSet;

    private bool _isRemiseGloable;
    private decimal _totalRemise;
    private decimal _totalNet;
    #region Propriétés de base
    public int Id { get => _id; set => SetProperty(ref _id, value); }
    public string? OperationId { get; set; }
    public int? EmployeSetId
    {
        get => _employeSetId;
        set => SetProperty(ref _employeSetId, value);
    }

    public virtual EmployeSet? EmployeSet
    {
        get => _employeSet;
        set => SetProperty(ref _employeSet, value);
    }

    /// <summary>
    /// A null EmployeSet shows as "Admin". Trim drops the joining space when Nom or Prenom is
    /// empty, so an empty Prenom gives just the Nom.
    /// </summary>
    [NotMapped]
    public string EmployeAffichage => EmployeSet == null ? "Admin" : $"{EmployeSet.Nom} {EmployeSet.Prenom}".Trim();

    // ✅ Propriétés d'audit
    public DateTime CreatedAt { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public int? LastModifiedBy { get; set; }

    // Navigation : Qui a créé / modifié (pour l'affichage)
    public virtual EmployeSet? CreatedByEmploye { get; set; }
    public virtual EmployeSet? LastModifiedByEmploye { get; set; }

    /// <summary>
    /// These follow the same rule as EmployeAffichage, but read the navigations rather than
    /// CreatedBy or LastModifiedBy, so a null navigation shows "Admin" even when the key holds a
    /// value.
    /// </summary>
    [NotMapped]
    public string CreeParAffichage => CreatedByEmploye == null ? "Admin" : $"{CreatedByEmploye.Nom} {CreatedByEmploye.Prenom}".Trim();
    [NotMapped]
    public string ModifieParAffichage => LastModifiedByEmploye == null ? "Admin" : $"{LastModifiedByEmploye.Nom} {LastModifiedByEmploye.Prenom}".Trim();
    #endregion

    #region ✅ Props de base
    [SearchUI("Date vente")]
    public DateTime Date { get => _date; set => SetProperty(ref _date, value); }
    /// <summary>
    /// The totals are stored values, and nothing in this class derives TotalNet from TotalSortie
    /// and TotalRemise.
    /// </summary>
    public decimal TotalSortie { get => _totalSortie; set => SetProperty(ref _totalSortie, value); }
    public decimal TotalMarge { get => _totalMarge; set => SetProperty(ref _totalMarge, value); }
    public decimal TotalRemise { get => _totalRemise; set => SetProperty(ref _totalRemise, value); }
    public decimal TotalNet { get => _totalNet; set => SetProperty(ref _totalNet, value); }
    public bool IsRemiseGloable { get => _isRemiseGloable; set => SetProperty(ref _isRemiseGloable, value); }

    private string? observation;

    public string? Observation
    {
        get => observation;
        set => SetProperty(ref observation, value);
    }
    #endregion



    private Guid? _transfertPortailId;
    public Guid? TransfertPortailId
    {
        get => _transfertPortailId;
        set => SetProperty(ref _transfertPortailId, value);
    }

    private StatutTransfertPortail? _transfertPortailStatut;
    public StatutTransfertPortail? TransfertPortailStatut
    {
        get => _transfertPortailStatut;
        set
        {
            // SetProperty returns true only when the status changes, and only then is the change
            // raised for TransfertPortailStatutAffichage, since that text is computed from the
            // same field and has no setter of its own.
            if (SetProperty(ref _transfertPortailStatut, value))
                RaisePropertyChanged(nameof(TransfertPortailStatutAffichage));
        }
    }

    /// <summary>
    /// A null status, or any value not listed, gives an empty string.
    /// </summary>
    [NotMapped]
    public string TransfertPortailStatutAffichage => _transfertPortailStatut switch
    {
        StatutTransfertPortail.EnAttenteEnvoi => "Envoi en cours…",
        StatutTransfertPortail.EnAttente => "En attente du partenaire",
        StatutTransfertPortail.Acceptee => "Accepté",
        StatutTransfertPortail.Refusee => "Refusé",
        StatutTransfertPortail.Annulee => "Annulé",
        _ => ""
    };

    /// <summary>
    /// The collection starts as an empty ObservableCollection, so the Lignes setters in subclasses
    /// can call Clear and Add without a null check.
    /// </summary>
    public virtual ICollection<LigneSortieSet> LigneSortieSets { get; set; } = new ObservableCollection<LigneSortieSet>();
}
