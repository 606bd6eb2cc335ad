/*
 * Each mapped property setter goes through Prism's SetProperty, which stores the value and raises
 * a change notification only when it differs, so bound views refresh on edits. The three SearchUI
 * attributes expose the name, description and barcode to search screens. The calculated and sync
 * members are plain auto-properties and raise no notification.
 */
using System.Collections.Generic;
using System;
using DalvoNo.Core.Abstractions;
using Prism.Mvvm;
using DalvoNo.Core.Searching;
using System.ComponentModel.DataAnnotations;
using Sync.Library.Interfaces;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

/// <summary>
/// A product synchronised by a Guid key. It is active by default.
/// </summary>
public class ProduitSet : BindableBase, IPKable<Guid>, ISyncEntity<Guid>, IActivable
{
    private Guid id;
    /// <summary>
    /// This has no initialiser, so Description is null until it is assigned, while NomCommercial
    /// and CodeBarre start empty.
    /// </summary>
    private string description;

    private string nomCommercial = string.Empty;
    /// <summary>
    /// Stock is a decimal, so fractional quantities are allowed.
    /// </summary>
    private decimal qteStock;
    private bool actif = true;
    private bool qteModifiableManuellement;
    private string codeBarre = string.Empty;
    private int sequenceCB;
    private int nbrUnitesParConditionnement;
    private int codeCourt;
    private int dernierSequenceLot;


    public Guid Id { get => id; set => SetProperty(ref id, value); }

    [SearchUI("Produit")]
    public string NomCommercial { get => nomCommercial; set => SetProperty(ref nomCommercial, value); }

    [SearchUI("Description")]
    public string Description { get => description; set => SetProperty(ref description, value); }
    public decimal QteStock { get => qteStock; set => SetProperty(ref qteStock, value); }
    public bool Actif { get => actif; set => SetProperty(ref actif, value); }
    public bool QteModifiableManuellement { get => qteModifiableManuellement; set => SetProperty(ref qteModifiableManuellement, value); }

    [SearchUI("CB Produit")]
    public string CodeBarre { get => codeBarre; set => SetProperty(ref codeBarre, value); }
    public int SequenceCB { get => sequenceCB; set => SetProperty(ref sequenceCB, value); }
    public int NbrUnitesParConditionnement { get => nbrUnitesParConditionnement; set => SetProperty(ref nbrUnitesParConditionnement, value); }
    public int CodeCourt { get => codeCourt; set => SetProperty(ref codeCourt, value); }
    public int DernierSequenceLot { get => dernierSequenceLot; set => SetProperty(ref dernierSequenceLot, value); }
    /// <summary>
    /// NotMapped keeps these two values out of the database, so they must be filled after each load
    /// and are lost on reload. Being auto-properties, changes to them do not refresh bound views.
    /// </summary>
    [NotMapped]
    public decimal QteEnCommande { get; set; }
    [NotMapped]
    public int CouvertureJours { get; set; }

    #region sync
    /// <summary>
    /// These fields are used by synchronisation. Deletion is flagged through IsDeleted rather than
    /// by removing the row.
    /// </summary>
    public DateTime LastModified { get; set; }
    public bool IsDeleted { get; set; }
    public long Version { get; set; }
    public bool IsSync { get; set; }
    #endregion
    /// <summary>
    /// This starts as an empty list, so lines can be added to a new product without a null check.
    /// </summary>
    public virtual ICollection<LigneEntreeSet> LigneEntrees { get; set; } = new List<LigneEntreeSet>();
}
