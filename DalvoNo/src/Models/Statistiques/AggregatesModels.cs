/*
 * Hold rows of pre-summed sales and purchase figures, each keyed by an int DateKey plus grouping
 * values such as Canal, CategorieProduit, Organisme, EmployeId or FournisseurId. The classes carry
 * only settable properties and no logic, so any summing, and any consistency between the fields,
 * is left to the code that fills them. AggPerfEmploye repeats the measures of AggVentesJour with
 * an added EmployeId, and AggVentesFournisseur repeats those of AggVentesAnalyse with an added
 * FournisseurId.
 */
#nullable disable
namespace DalvoNo.Models.Statistiques;

public class AggVentesJour
{
    /// <summary>
    /// Long surrogate key kept apart from the grouping columns, so this class does not make a given
    /// DateKey and grouping combination unique.
    /// </summary>
    public long Id { get; set; }
    public int DateKey { get; set; }
    public string Canal { get; set; }
    public string CategorieProduit { get; set; }
    public int NbVentes { get; set; }
    public int NbLignes { get; set; }
    public decimal Unites { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Marge { get; set; }
}

public class AggPerfEmploye
{
    public long Id { get; set; }
    public int DateKey { get; set; }
    public int EmployeId { get; set; }
    public string CategorieProduit { get; set; }
    public string Canal { get; set; }
    public int NbVentes { get; set; }
    public int NbLignes { get; set; }
    public decimal Unites { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Marge { get; set; }
}

public class AggAchatsJour
{
    public long Id { get; set; }
    public int DateKey { get; set; }
    public System.Guid FournisseurId { get; set; }
    public int NbLignes { get; set; }
    public int NbAvoirs { get; set; }
    public decimal Qte { get; set; }
    public decimal TotalHt { get; set; }
    public decimal TotalTtc { get; set; }
    public decimal TotalTva { get; set; }
    public decimal TotalRemise { get; set; }
    public decimal TotalNet { get; set; }
}

public class AggVentesAnalyse
{
    public long Id { get; set; }
    public int DateKey { get; set; }
    public string Canal { get; set; }
    public string Organisme { get; set; }
    public string CategorieProduit { get; set; }
    public string OrigineDocument { get; set; }
    public int NbLignes { get; set; }
    public decimal Unites { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Marge { get; set; }
    /// <summary>
    /// PartCaisse and PartAssure are stored side by side with CA, and nothing here requires them to
    /// add up to it.
    /// </summary>
    public decimal PartCaisse { get; set; }
    public decimal PartAssure { get; set; }
    public decimal Majoration { get; set; }
    public decimal Fae { get; set; }
    public decimal QuantiteUg { get; set; }
    public decimal CaUg { get; set; }
}

public class AggVentesFournisseur
{
    public long Id { get; set; }
    public int DateKey { get; set; }
    public string Canal { get; set; }
    public string Organisme { get; set; }
    public string CategorieProduit { get; set; }
    public string OrigineDocument { get; set; }
    /// <summary>
    /// Non-nullable here, while FaitVentes.FournisseurId is nullable, so a sale row with no
    /// supplier value cannot map onto this field as null.
    /// </summary>
    public System.Guid FournisseurId { get; set; }
    public int NbLignes { get; set; }
    public decimal Unites { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Marge { get; set; }
    public decimal PartCaisse { get; set; }
    public decimal PartAssure { get; set; }
    public decimal Majoration { get; set; }
    public decimal Fae { get; set; }
    public decimal QuantiteUg { get; set; }
    public decimal CaUg { get; set; }
}
