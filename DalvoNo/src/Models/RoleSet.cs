/*
 * A role with a display name, an optional code and a default flag, whose properties notify
 * bindings through SetProperty.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

public class RoleSet : BindableBase, IPKable, IPKable<int>
{
    private int id;
    private bool estParDefaut;
    private string? code;
    private string description;
    [Key]
    public int Id { get => id; set => SetProperty(ref id, value); }
    [SearchUI("Rôle")]
    public string Nom { get => nom; set => SetProperty(ref nom, value); }
    public bool EstParDefaut { get => estParDefaut; set => SetProperty(ref estParDefaut, value); }
    public string? Code { get => code; set => SetProperty(ref code, value); }
    public string Description { get => description; set => SetProperty(ref description, value); }
    /// <summary>
    /// The backing field for Nom starts as an empty string, so ToString yields an empty string
    /// rather than null for a role whose Nom was never set.
    /// </summary>
    private string nom = string.Empty;
    public override string ToString() => Nom;
}
