/*
 * A pharmacy service with a name, a description and a decimal price, each stored through
 * SetProperty so that bound views refresh on change.
 */
using DalvoNo.Core.Abstractions;
using Prism.Mvvm;
using DalvoNo.Core.Searching;

namespace DalvoNo.Models;

public class ServicePharmacieSet : BindableBase, IPKable, IPKable<int>
{
    private int id;
    private string description;
    private decimal prix;
    public int Id { get => id; set => SetProperty(ref id, value); }
    [SearchUI("Service")]
    public string Nom { get => nom; set => SetProperty(ref nom, value); }
    public string Description { get => description; set => SetProperty(ref description, value); }

    /// <summary>
    /// Nom starts empty rather than null, unlike Description.
    /// </summary>
    private string nom = string.Empty;
    public decimal Prix
    {
        get => prix;
        set => SetProperty(ref prix, value);
    }
}
