/*
 * Holds one partner pharmacy record, keyed by an int Id, with SearchUI labels on the fields
 * offered for search. Its properties are plain auto-properties, so setting them raises no change
 * notification, unlike the SetProperty-backed models here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using GarreDex.Core.Abstractions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;

namespace DalvoNo.Models;

public class PharmaciePartenaireSet : BindableBase, ISynchronisable, IPKable<int>
{
    public int Id { get; set; }

    [SearchUI("Nom Officine", Order = 0)]
    public string Nom { get; set; }

    [SearchUI("Ville", Order = 1)]
    public string Ville { get; set; }

    [SearchUI("Téléphone 1", Order = 2)]
    public string Telephone { get; set; }

    [SearchUI("Téléphone 2", Order = 3)]
    public string? Telephone2 { get; set; }

    public string? Email { get; set; }

    public string? NumeroPatente { get; set; }

    public string? Adresse { get; set; }

    public string? PublicKey { get; set; }

    /// <summary>
    /// Order 5 here and Order 4 on RegisteredAt put these two out of their declaration order.
    /// </summary>
    [SearchUI("Actif", Order = 5)]
    public bool IsActive { get; set; }

    [SearchUI("Inscription", Order = 4)]
    public DateTime RegisteredAt { get; set; }
}
