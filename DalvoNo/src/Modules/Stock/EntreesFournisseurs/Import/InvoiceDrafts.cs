namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>Identification du document extrait et qualité de l'image.</summary>
public class InvoiceValidation
{
    public bool IsInvoice { get; set; } = true;
    public bool QualityOk { get; set; } = true;
    public string DocumentType { get; set; } = string.Empty;
    public string RejectReason { get; set; } = string.Empty;
}

/// <summary>En-tête fournisseur tel que lu sur la facture.</summary>
public class FournisseurDraft
{
    public string Nom { get; set; } = string.Empty;
    public string Adresse { get; set; } = string.Empty;
    public string Telephone { get; set; } = string.Empty;
    public string NumeroIdentificationFiscal { get; set; } = string.Empty;
    public string ArticleImposition { get; set; } = string.Empty;
    public string RegistreDeCommerce { get; set; } = string.Empty;
}

/// <summary>Ligne de facture telle qu'extraite (valeurs stockées, jamais calculées).</summary>
public class LigneItemDraft
{
    /// <summary>Numéro de ligne lu sur la facture ; 0 quand absent.</summary>
    public int NumeroLigne { get; set; }

    /// <summary>Identifiant du produit deviné par l'extraction (GUID en texte).</summary>
    public string ProduitId { get; set; } = string.Empty;
    public string NomCommercial { get; set; } = string.Empty;
    public string? Dosage { get; set; }
    public string? Conditionnement { get; set; }
    public decimal Qte { get; set; }
    public decimal QteUg { get; set; }
    public int TypeBonus { get; set; }
    public decimal ValeurBonus { get; set; }
    public string? Lot { get; set; }
    public string? Expiration { get; set; }
    public decimal PrixHt { get; set; }
    public decimal Shp { get; set; }
    public decimal Ppa { get; set; }
    public decimal Tva { get; set; }
    public decimal Remise { get; set; }
    public bool IsUncertain { get; set; }
    public string? UncertaintyReason { get; set; }
}
