/*
 * Entity with a numeric key, exposed through IPKable<long> by the NotMapped Id, which returns
 * IdBord and is computed rather than stored. It derives from BindableBase, but its auto-properties
 * raise no change notifications themselves.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Bordereau : BindableBase, IPKable<long>
{
    public long IdBord { get; set; }

    [SearchUI("N° bordereau")]
    public string NumBord { get; set; } = null!;

    [SearchUI("Centre")]
    public string? CodeCentre { get; set; }

    public char? Etat { get; set; }

    public int? IdUserCloture { get; set; }

    public string? PosteCloture { get; set; }

    public decimal? MontVir { get; set; }

    public bool? Duplicata { get; set; }

    public DateTime? DateOuverture { get; set; }

    public DateTime? DateCloture { get; set; }

    /// <summary>
    /// Both collections start empty, so items can be added to a new instance without a null check.
    /// </summary>
    public virtual ICollection<FactureCm> FactureCms { get; set; } = [];

    public virtual ICollection<Facture> Factures { get; set; } = [];
    [NotMapped]
    public long Id => IdBord;
}
