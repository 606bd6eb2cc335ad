/*
 * Holds one CHIFA invoice as read for import, apart from the stored entity, together with its
 * product lines and an analysis result. Beside the raw invoice fields, it derives French-formatted
 * display texts for the date, the amounts, the content and the surcharges. These texts are
 * recomputed on every read. Only the Analyse setter raises PropertyChanged; the other setters
 * raise no notification.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.CHIFA.Importation.Analyse;
using DalvoNo.Modules.CHIFA.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Importation;

/// <summary>
/// Facture CHIFA à importer, distincte de l'entité EF <see cref="Facture"/>.
/// </summary>
public class FactureImportation : IPKable<string>, INotifyPropertyChanged
{
    /// <summary>
    /// One shared fr-FR culture, so every text uses a comma as the decimal mark and French digit
    /// grouping.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public event PropertyChangedEventHandler? PropertyChanged;

    private Analyse.AnalyseFactureImport? _analyse;
    public Analyse.AnalyseFactureImport? Analyse
    {
        get => _analyse;
        // The setter raises the event on every assignment, even when the value is unchanged.
        set { _analyse = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Analyse))); }
    }

    /// <summary>
    /// A null date shows a dash; any other date shows as day/month/year with 24-hour time.
    /// </summary>
    public string DateTexte => DateFact?.ToString("dd/MM/yyyy HH:mm", Fr) ?? "—";
    /// <summary>
    /// A null amount counts as zero, so the text reads "0,00 DA" rather than being empty.
    /// </summary>
    public string PartCnasTexte => MontOff.GetValueOrDefault().ToString("N2", Fr) + " DA";
    public string PartPatientTexte => MontAs.GetValueOrDefault().ToString("N2", Fr) + " DA";

    public string ContenuTexte
    {
        get
        {
            var nb = DetailFacts?.Count ?? 0;
            var totalQte = DetailFacts?.Sum(d => d.Qte) ?? 0m;
            // Counts the lines and sums their quantities, adding a plural only above one. For
            // example, lines of 1.5 and 2 give "2 produits · 3,5 boîtes". A null or empty list
            // gives "0 produit · 0 boîte".
            return $"{nb} produit{(nb > 1 ? "s" : "")} · {totalQte.ToString("0.##", Fr)} boîte{(totalQte > 1 ? "s" : "")}";
        }
    }

    public string MajorationsTexte
    {
        get
        {
            var maj = (MontMaj ?? 0m) + (MontMajFae ?? 0m);
            // Null surcharge parts count as zero, and the label appears only for a non-zero sum.
            // For example, 10 and 5 give "dont majorations 15,00 DA", while 0 and null give "".
            return maj != 0 ? "dont majorations " + maj.ToString("N2", Fr) + " DA" : "";
        }
    }

    /// <summary>
    /// True exactly when the surcharge sum is non-zero, negative sums included.
    /// </summary>
    public bool AMajorations => !string.IsNullOrEmpty(MajorationsTexte);

    public string Id { get; set; }
    public string NumFact { get; set; }
    public DateTime? DateFact { get; set; }
    public char? Etat { get; set; }
    public string NumBord { get; set; }
    public decimal? MontOff { get; set; }
    public decimal? MontAs { get; set; }
    public decimal? MontFact { get; set; }
    public string NumAssure { get; set; }
    public string RangAd { get; set; }
    public string CodeCentre { get; set; }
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

    public Centre? CodeCentreNavigation { get; set; }
    public Bordereau? NumBordNavigation { get; set; }
    public Beneficiaire? Beneficiaire { get; set; }

    /// <summary>
    /// Lignes de la facture.
    /// </summary>
    public ICollection<LigneSortieChifaImportation> DetailFacts { get; set; } = new ObservableCollection<LigneSortieChifaImportation>();
}
