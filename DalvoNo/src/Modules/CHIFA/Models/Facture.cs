/*
 * Holds a Facture record with its DetailFact lines and links to a Centre, a Bordereau and a
 * Beneficiaire. It derives from Prism's BindableBase, but only DetailFacts raises change
 * notifications; every other property is a plain auto-property, so changing it raises no
 * PropertyChanged. Id and ToString both return NumFact, so the key and the text form are the same
 * string. Three properties carry SearchUI labels.
 */
using System;
using System.Collections.Generic;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Facture : BindableBase, IPKable<string>
{
    [SearchUI("N° facture")]
    public string NumFact { get; set; } = null!;

    [SearchUI("Date")]
    public DateTime? DateFact { get; set; }

    public char? Etat { get; set; }

    public string NumBord { get; set; }

    public decimal? MontOff { get; set; }

    public decimal? MontAs { get; set; }

    public decimal? MontFact { get; set; }

    [SearchUI("NSS")]
    public string NumAssure { get; set; }

    public string RangAd { get; set; }

    public string CodeCentre { get; set; } = null!;

    public char? Tp { get; set; }

    public char? Taux { get; set; }

    public string CodeAffect { get; set; }

    public char? Conv { get; set; }

    public string TypeConsult { get; set; }

    public string Prescripteur { get; set; }

    public DateOnly? DateSoin { get; set; }

    public char? Risque { get; set; }

    public char? StatutFact { get; set; }

    public char? Verifcms { get; set; }

    public char? TypeSignature { get; set; }

    public char? VerifFact { get; set; }

    public decimal? MontMajFae { get; set; }

    public decimal? MontMaj { get; set; }

    public int TypeMaj { get; set; }

    public string CodeCentreAs { get; set; }

    public string CodeSp { get; set; }

    public char? TypeOrd { get; set; }

    public string MotifMed { get; set; }

    public int? IdUser { get; set; }

    public string Signature { get; set; }

    public long? NumSerie { get; set; }

    public DateTime? DateEnvoiSms { get; set; }

    public DateOnly? DateFinDroit { get; set; }

    public DateOnly? DateFinDroitBenef { get; set; }

    public string Version { get; set; }

    public string CodeCovid { get; set; }

    public string FactXml { get; set; }

    public string NatRemb { get; set; }

    public decimal? MontMut { get; set; }

    public DateOnly? DateFinMut { get; set; }

    public string CodeMut { get; set; }

    public DateTime? DateSynchro { get; set; }

    public string AdresseIp { get; set; }

    public string NomPc { get; set; }

    public string Obs { get; set; }

    /// <summary>
    /// null! placeholder: the navigation stays null until loaded or assigned.
    /// </summary>
    public virtual Centre CodeCentreNavigation { get; set; } = null!;

    /// <summary>
    /// SetProperty stores the new collection and raises PropertyChanged only when the reference
    /// differs; adding or removing items inside the collection raises nothing here.
    /// </summary>
    public virtual ICollection<DetailFact> DetailFacts { get => detailFacts; set => SetProperty(ref detailFacts, value); }

    public virtual Bordereau NumBordNavigation { get; set; }

    public virtual Beneficiaire Beneficiaire { get; set; }

    /// <summary>
    /// Id reads NumFact on each call, so changing NumFact changes the key as well.
    /// </summary>
    public string Id => NumFact;

    public override string ToString() => NumFact;
    /// <summary>
    /// Starts as an empty list, so DetailFacts is non-null until something assigns null to it.
    /// </summary>
    private ICollection<DetailFact> detailFacts = new List<DetailFact>();
}
