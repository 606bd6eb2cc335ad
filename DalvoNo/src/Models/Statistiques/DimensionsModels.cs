/*
 * Describe lookup rows for calendar days, products, suppliers and dated fiscal parameters, each a
 * class of settable properties with no behaviour. DimDate spreads one day across precomputed
 * calendar parts and flags. DimProduit and DimFournisseur hold identifying text with an EstActif
 * flag, and DimParametreFiscal holds a set of rates and thresholds tied to a DateEffective.
 */
#nullable disable
namespace DalvoNo.Models.Statistiques;

public class DimDate
{
    /// <summary>
    /// Int key for the day, of the same type as the DateKey on the aggregate and fact rows; the
    /// class does not derive it from Date.
    /// </summary>
    public int DateKey { get; set; }
    public System.DateTime Date { get; set; }
    public int Annee { get; set; }
    public int Trimestre { get; set; }
    public int Mois { get; set; }
    public string NomMois { get; set; }
    public int SemaineISO { get; set; }
    public int JourSemaine { get; set; }
    public string NomJourSemaine { get; set; }
    public int JourDuMois { get; set; }
    public int RangJourSemaineDansMois { get; set; }
    public int JourDeLAnnee { get; set; }
    public bool EstWeekend { get; set; }
    public bool EstFerie { get; set; }
    public bool EstRamadan { get; set; }
    public string SaisonPharma { get; set; }
    /// <summary>Label of the day, e.g. "Lundi 1 janvier 2024".</summary>
    public string? Libelle { get; set; }
    /// <summary>Name of the public holiday, when EstFerie.</summary>
    public string? JourFeerie { get; set; }
}

public class DimProduit
{
    public System.Guid ProduitId { get; set; }
    public string NomCommercial { get; set; }
    public string CodeBarre { get; set; }
    public string CategorieProduit { get; set; }
    /// <summary>
    /// These four ids are nullable, matching the nullable DCIId and FabricantId on the fact rows,
    /// so a product may lack any of them.
    /// </summary>
    public int? DCIId { get; set; }
    public int? FabricantId { get; set; }
    public int? FormeId { get; set; }
    public int? CategorieId { get; set; }
    public bool EstGenerique { get; set; }
    public bool Remboursable { get; set; }
    public decimal? TarifRef { get; set; }
    public decimal? TauxRemboursement { get; set; }
    public bool EstActif { get; set; }
}

public class DimFournisseur
{
    public System.Guid FournisseurId { get; set; }
    public string Nom { get; set; }
    public string NumeroIdentificationFiscal { get; set; }
    public string RegistreDeCommerce { get; set; }
    public string ArticleImposition { get; set; }
    public bool EstActif { get; set; }
}

public class DimParametreFiscal
{
    public long Id { get; set; }
    public System.DateTime DateEffective { get; set; }
    public decimal TauxTvaMedicament { get; set; }
    public decimal TauxTvaParapharmacie { get; set; }
    public decimal TimbreSeuil1 { get; set; }
    public decimal TimbreTaux1 { get; set; }
    public decimal TimbreSeuil2 { get; set; }
    public decimal TimbreTaux2 { get; set; }
    public decimal TimbreTaux3 { get; set; }
    /// <summary>
    /// PlafondTimbre is the only nullable fiscal value, so a row can leave it unset while every
    /// other rate and threshold must hold a number.
    /// </summary>
    public decimal? PlafondTimbre { get; set; }
    public decimal MargeFiscaleForfaitaire { get; set; }
    public string Source { get; set; }
}
