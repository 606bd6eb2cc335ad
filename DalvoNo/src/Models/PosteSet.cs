/*
 * Describes a workstation: its serial number and machine name, whether it acts as a cash register
 * with a till float, and an optional link to another poste. The properties backed by fields notify
 * through SetProperty. The audit and user fields at the end are auto-properties and raise no
 * change notification.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;

namespace DalvoNo.Models;

public class PosteSet : BindableBase, IPKable<int>, IAuditable, IUserTracable
{
    private int _id;
    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    private string _numeroSerie;
    public string NumeroSerie
    {
        get => _numeroSerie;
        set => SetProperty(ref _numeroSerie, value);
    }

    private string _nomPC;
    public string NomPC
    {
        get => _nomPC;
        set => SetProperty(ref _nomPC, value);
    }

    /// <summary>
    /// NomCaisse is the only field tagged SearchUI, under the label "Caisse".
    /// </summary>
    private string _nomCaisse;
    [SearchUI("Caisse")]
    public string NomCaisse
    {
        get => _nomCaisse;
        set => SetProperty(ref _nomCaisse, value);
    }

    private string? _descriptionCaisse;
    public string DescriptionCaisse
    {
        get => _descriptionCaisse;
        set => SetProperty(ref _descriptionCaisse, value);
    }

    private decimal _fondCaisse;
    public decimal FondCaisse
    {
        get => _fondCaisse;
        set => SetProperty(ref _fondCaisse, value);
    }

    private bool _isCaisse;
    public bool IsCaisse
    {
        get => _isCaisse;
        set => SetProperty(ref _isCaisse, value);
    }

    private bool _isFondCaisseFix;
    public bool IsFondCaisseFix
    {
        get => _isFondCaisseFix;
        set => SetProperty(ref _isFondCaisseFix, value);
    }

    private bool _isCaisseActive;
    public bool IsCaisseActive
    {
        get => _isCaisseActive;
        set => SetProperty(ref _isCaisseActive, value);
    }

    /// <summary>
    /// PosteCaisseId is nullable, so a poste may point to no other poste. PosteCaisse holds a
    /// reference of the same type, and nothing here keeps the id and the reference in agreement.
    /// </summary>
    private int? _posteCaisseId;
    public int? PosteCaisseId
    {
        get => _posteCaisseId;
        set => SetProperty(ref _posteCaisseId, value);
    }

    private PosteSet _posteCaisse;
    public PosteSet PosteCaisse
    {
        get => _posteCaisse;
        set => SetProperty(ref _posteCaisse, value);
    }

    /// <summary>
    /// No initializer, so Sessions is null on a new instance until it is assigned.
    /// </summary>
    private ICollection<SessionSet> _sessions;
    public ICollection<SessionSet> Sessions
    {
        get => _sessions;
        set => SetProperty(ref _sessions, value);
    }

    public DateTime CreatedAt { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public int? LastModifiedBy { get; set; }
    public int? UserId { get; set; }
}
