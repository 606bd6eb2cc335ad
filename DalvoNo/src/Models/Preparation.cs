/*
 * Extends the sale exit type with what a compounded preparation needs: its final galenic form,
 * expiration date, barcode, dosage text, attached service lines and whether it has been paid.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models.Enums;
using System;
using System.Collections.Generic;

namespace DalvoNo.Models;

public class Preparation : SortieVenteSet<LigneSortieSet>
{
    private FormeGaleniqueFinale formeGaleniqueFinale;
    public FormeGaleniqueFinale FormeGaleniqueFinale
    {
        get => formeGaleniqueFinale;
        set => SetProperty(ref formeGaleniqueFinale, value);
    }

    private DateTime expirtation;
    [SearchUI("Expiration prép")]
    public DateTime Expiration
    {
        get => expirtation;
        set => SetProperty(ref expirtation, value);
    }

    private string codeBarrePrep;
    public string CodeBarre
    {
        get => codeBarrePrep;
        set => SetProperty(ref codeBarrePrep, value);
    }

    private string? posologie;
    public string? Posologie
    {
        get => posologie;
        set => SetProperty(ref posologie, value);
    }

    // Prestations de service associées à la préparation.
    public virtual ICollection<LigneServicePreparationSet> LigneServices { get; set; } = [];

    /// <summary>
    /// EstEncaissee and DateEncaissee are set independently. Nothing here clears the date when the
    /// flag goes false, or fills it in when the flag goes true.
    /// </summary>
    private bool estEncaissee;
    public bool EstEncaissee
    {
        get => estEncaissee;
        set => SetProperty(ref estEncaissee, value);
    }

    private DateTime? dateEncaissee;
    public DateTime? DateEncaissee
    {
        get => dateEncaissee;
        set => SetProperty(ref dateEncaissee, value);
    }
}
