/*
 * Holds a wide settings record of strings, amounts, flags, dates and counters, with CodePs as the
 * only field given a null! placeholder. Every other field is nullable, so an unset value reads as
 * null rather than a default such as 0 or false.
 */
using System;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Parametre
{
    public string CodePs { get; set; } = null!;

    public string NomPharmacie { get; set; }

    public string Nom { get; set; }

    public string Prenom { get; set; }

    public string Adresse { get; set; }

    public string NumTel { get; set; }

    public string NumFax { get; set; }

    public string Email { get; set; }

    public string CodeSp { get; set; }

    public string Nis { get; set; }

    public string Nico { get; set; }

    public string Ndps { get; set; }

    public string CodeCentre { get; set; }

    public char? Convention { get; set; }

    public string RefConvention { get; set; }

    public string RefBancaire { get; set; }

    public char? ModeReglement { get; set; }

    public decimal? MontMax { get; set; }

    public string Contact { get; set; }

    public decimal? MontMajFae { get; set; }

    public decimal? MontMajSub { get; set; }

    public decimal? TauxMajLocal { get; set; }

    public decimal? TauxMajInfTr { get; set; }

    public string Version { get; set; }

    public DateTime? DateMedicament { get; set; }

    public DateTime? DateListeNoire { get; set; }

    public DateTime? DateListeMc { get; set; }

    public DateTime? DateVersion { get; set; }

    public DateTime? DateSpecialite { get; set; }

    public DateTime? DateTarif { get; set; }

    public DateTime? DateNote { get; set; }

    /// <summary>
    /// DateConvention is a string while the other dates are DateTime? or DateOnly?, so it gets no
    /// date typing here.
    /// </summary>
    public string DateConvention { get; set; }

    public int? NbOrdMax { get; set; }

    public bool? OfficineDgsn { get; set; }

    public string CheminBackup { get; set; }

    /// <summary>
    /// HeureBackup is a string, not a time type.
    /// </summary>
    public string HeureBackup { get; set; }

    public int? NbBackup { get; set; }

    public int? NextNumFact { get; set; }

    /// <summary>
    /// NextNumBord is a short, so it holds at most 32767, while NextNumFact is an int.
    /// </summary>
    public short? NextNumBord { get; set; }

    public bool? PosteServeurChifa { get; set; }

    public string PosteTelech { get; set; }

    public DateTime? DateApiChifa { get; set; }

    public DateTime? DateVerifMaj { get; set; }

    public DateTime? DateVerifCm { get; set; }

    public DateTime? DateMutRadie { get; set; }

    public string Params { get; set; }

    public int? VersionDb { get; set; }

    public int? VersionFtp { get; set; }

    /// <summary>
    /// DateVersionFtp is a DateOnly?, while the neighbouring dates are DateTime? and carry a time
    /// part.
    /// </summary>
    public DateOnly? DateVersionFtp { get; set; }

    public int? Annee { get; set; }

    public string AccessToken { get; set; }
}
