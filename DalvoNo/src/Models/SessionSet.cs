/*
 * Models a cash-register session on one PosteSet: who opened and who closed it, when, the opening
 * float and the closing amounts, plus the SortieVenteLibreSet exits and EntreesAchatClientSet
 * entries linked to it. All properties go through SetProperty, so bindings see each change. The
 * class only stores these values and computes none of the totals.
 */
using System;
using System.Collections.Generic;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using BrinoVan.DomainModels.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

public class SessionSet : BindableBase, IPKable, IPKable<int>
{
    private int id;
    private int posteSetId;
    /// <summary>
    /// EmployeSetIdOuverture is a plain int, while EmployeSetId and EmployeSetIdCloture are
    /// nullable, like DateCloture.
    /// </summary>
    private int employeSetIdOuverture;
    private int? employeSetId;
    private int? employeSetIdCloture;
    private DateTime dateOuverture;
    private DateTime? dateCloture;
    private decimal fondCaisse;
    private decimal montantCloture;
    private decimal montantTheorique;
    private decimal montantTheoriqueTPE;
    private decimal montantDifference;
    private string? observations;
    /// <summary>
    /// The navigation collections and PosteSet start as null!, which silences the compiler's null
    /// warning, but they still hold null until assigned.
    /// </summary>
    private ICollection<SortieVenteLibreSet> sorites = null!;
    private ICollection<EntreesAchatClientSet> entrees = null!;
    private PosteSet posteSet = null!;
    private EmployeSet? employeSet = null!;

    public int Id { get => id; set => SetProperty(ref id, value); }

    public int PosteSetId { get => posteSetId; set => SetProperty(ref posteSetId, value); }

    public int EmployeSetIdOuverture { get => employeSetIdOuverture; set => SetProperty(ref employeSetIdOuverture, value); }

    public int? EmployeSetIdCloture { get => employeSetIdCloture; set => SetProperty(ref employeSetIdCloture, value); }

    /// <summary>
    /// Clé de <see cref="EmployeSet"/> : l'employé qui ouvre la session, null pour l'administrateur (0).
    /// </summary>
    public int? EmployeSetId { get => employeSetId; set => SetProperty(ref employeSetId, value); }

    [SearchUI("Date ouverture")]
    public DateTime DateOuverture { get => dateOuverture; set => SetProperty(ref dateOuverture, value); }

    [SearchUI("Date cloture")]
    public DateTime? DateCloture { get => dateCloture; set => SetProperty(ref dateCloture, value); }

    public decimal FondCaisse { get => fondCaisse; set => SetProperty(ref fondCaisse, value); }

    public decimal MontantCloture { get => montantCloture; set => SetProperty(ref montantCloture, value); }

    /// <summary>
    /// MontantTheorique and MontantTheoriqueTPE are two separate stored figures, and neither is
    /// summed into the other here.
    /// </summary>
    public decimal MontantTheorique { get => montantTheorique; set => SetProperty(ref montantTheorique, value); }

    public decimal MontantTheoriqueTPE { get => montantTheoriqueTPE; set => SetProperty(ref montantTheoriqueTPE, value); }

    /// <summary>
    /// MontantDifference is stored as given; nothing here derives it from MontantCloture and
    /// MontantTheorique, so any consistency between them is kept by the code that sets them.
    /// </summary>
    public decimal MontantDifference { get => montantDifference; set => SetProperty(ref montantDifference, value); }

    public string? Observations { get => observations; set => SetProperty(ref observations, value); }

    /// <summary>
    /// Sorties reads and writes the field named sorites.
    /// </summary>
    public ICollection<SortieVenteLibreSet> Sorties { get => sorites; set => SetProperty(ref sorites, value); }

    public ICollection<EntreesAchatClientSet> Entrees { get => entrees; set => SetProperty(ref entrees, value); }

    public PosteSet PosteSet { get => posteSet; set => SetProperty(ref posteSet, value); }
    public EmployeSet? EmployeSet { get => employeSet; set => SetProperty(ref employeSet, value); }
}
