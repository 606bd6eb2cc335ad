/*
 * Holds a FactureCm record: largely the header fields of Facture, plus RefCm, Notif, DateCm,
 * DecisionCm, TypeEnvoiCm and MotifCm, with links to a Centre and a Bordereau. It declares no
 * collection of detail lines, and although it derives from BindableBase none of its properties
 * raise change notifications. Five properties carry SearchUI labels.
 */
using System;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class FactureCm : BindableBase, IPKable<string>
{
    /// <summary>
    /// NotMapped keeps Id, which just returns NumFact, out of the mapped columns.
    /// </summary>
    [NotMapped]
    public string Id => NumFact;
    [SearchUI("N° facture")]
    public string NumFact { get; set; } = null!;

    [SearchUI("Date facture")]
    public DateTime? DateFact { get; set; }

    public char? Etat { get; set; }

    [SearchUI("N° bordereau")]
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

    /// <summary>
    /// TypeMaj is a plain int, so an unset value reads as 0 rather than null.
    /// </summary>
    public int TypeMaj { get; set; }

    public string CodeCentreAs { get; set; }

    public string CodeSp { get; set; }

    public char? TypeOrd { get; set; }

    public string MotifMed { get; set; }

    [SearchUI("Réf CM")]
    public string RefCm { get; set; }

    public char? Notif { get; set; }

    public int? IdUser { get; set; }

    public DateOnly? DateCm { get; set; }

    /// <summary>
    /// Kept as an int? here; a DetailFactCm holds its DecisionCm as a string.
    /// </summary>
    public int? DecisionCm { get; set; }

    public int? TypeEnvoiCm { get; set; }

    public string MotifCm { get; set; }

    public long? NumSerie { get; set; }

    public DateOnly? DateFinDroit { get; set; }

    public DateOnly? DateFinDroitBenef { get; set; }

    public string CodeCovid { get; set; }

    public string NatRemb { get; set; }

    public decimal? MontMut { get; set; }

    public DateOnly? DateFinMut { get; set; }

    public string CodeMut { get; set; }

    public virtual Centre CodeCentreNavigation { get; set; } = null!;

    public virtual Bordereau NumBordNavigation { get; set; }
}
