using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Comptabilite;

/// <summary>
/// Modèle de déclaration de TVA mensuelle (G50) : TVA collectée, déductible et nette.
/// </summary>
public class DeclarationTva
{
    public decimal Collectee    { get; set; }
    public decimal Deductible   { get; set; }
    /// <summary>
    /// Negative when deductible exceeds collected, e.g. 1,000 − 1,500 = −500, shown as a
    /// carry-forward credit.
    /// </summary>
    public decimal Nette        => Collectee - Deductible;

    public string CollecteeStr  => $"{Collectee:N2} DA";
    public string DeductibleStr => $"{Deductible:N2} DA";
    public string NetteStr      => $"{Nette:N2} DA";
    /// <summary>
    /// A net of exactly zero counts as payable.
    /// </summary>
    public bool   EstAPayer     => Nette >= 0;
    public string SensStr       => EstAPayer ? "TVA à payer" : "Crédit de TVA reportable";
}

/// <summary>
/// Une bande de la déclaration G50 : taux, base HT et TVA.
/// </summary>
public class BandeTva
{
    /// <summary>Nom de la bande à l'écran.</summary>
    public string? Libelle { get; set; }
    public decimal Taux        { get; set; }
    public decimal BaseHt      { get; set; }
    public decimal Tva         { get; set; }

    /// <summary>
    /// Taux is a fraction: 0.19 displays as "19 %", 0.095 as "9.5 %".
    /// </summary>
    public string TauxStr      => $"{Taux * 100:0.#} %";
    public string BaseHtStr    => $"{BaseHt:N2}";
    public string TvaStr       => $"{Tva:N2}";
}

/// <summary>
/// Une ligne du journal des achats : une entrée de stock avec son fournisseur et sa TVA.
/// </summary>
public class JournalAchatLigne
{
    /// <summary>Identifiant de l'entrée de stock d'origine.</summary>
    public int EntreeId { get; set; }
    public string Date { get; set; }
    public string Fournisseur { get; set; }
    public string Nif { get; set; }
    public decimal Ht { get; set; }
    public decimal Tva { get; set; }
    /// <summary>
    /// Three separate stored amounts; Ttc is not derived from Ht + Tva here.
    /// </summary>
    public decimal Ttc { get; set; }
    /// <summary>Vrai pour un avoir de fournisseur, faux pour un achat.</summary>
    public bool EstAvoir { get; set; }

    public string TypeStr => EstAvoir ? "Avoir" : "Achat";
    public string HtStr => $"{Ht:N2}";
    public string TvaStr => $"{Tva:N2}";
    public string TtcStr => $"{Ttc:N2}";
}

/// <summary>
/// Registre du droit de timbre sur les ventes payées en espèces : nombre de factures,
/// montant TTC concerné et montant des timbres.
/// </summary>
public class RegistreTimbre
{
    public int NbFactures { get; set; }
    public decimal MontantTtcEspeces { get; set; }
    /// <summary>
    /// Stored as supplied; it is not derived from the cash amount in this class.
    /// </summary>
    public decimal MontantTimbres { get; set; }

    public string NbFacturesStr => $"{NbFactures:N0}";
    public string MontantTtcStr => $"{MontantTtcEspeces:N2} DA";
    public string MontantTimbresStr => $"{MontantTimbres:N2} DA";
}
