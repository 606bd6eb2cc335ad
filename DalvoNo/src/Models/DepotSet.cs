using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

/// <summary>
/// A stock location. Exactly one depot is meant to be the principal one.
/// </summary>
public class DepotSet : BindableBase, IPKable, IPKable<int>, IActivable
{
    private int id;
    public int Id { get => id; set => SetProperty(ref id, value); }

    private string designation;
    public string Designation { get => designation; set => SetProperty(ref designation, value); }

    private bool actif = true;
    public bool Actif { get => actif; set => SetProperty(ref actif, value); }

    private bool isPrincipale;
    public bool IsPrincipale { get => isPrincipale; set => SetProperty(ref isPrincipale, value); }
}
