using DalvoNo.Modules.Core.AI;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Résultat CANONIQUE de l'import d'une facture fournisseur, SANS sérialisation ni I/O.
/// Fourni par le(s) moteur(s) d'extraction ; consommé par le rapprochement
/// déterministe (<see cref="InvoiceMatcher"/>) puis la matérialisation.
/// </summary>
/// <remarks>
/// Champs STOCKÉS, jamais calculés — les totaux sont ceux déclarés sur la facture.
/// </remarks>
public class InvoiceParseResult : IFragmentsIA<InvoiceParseResult>
{
    /// <summary>Identification du document et qualité de l'image.</summary>
    public InvoiceValidation Validation { get; set; } = new();

    /// <summary>Identifiant du fournisseur deviné par l'extraction (GUID en texte).</summary>
    public string FournisseurId { get; set; } = string.Empty;
    public FournisseurDraft Fournisseur { get; set; } = new();
    public string Numero { get; set; } = string.Empty;

    /// <summary>Date de l'entrée telle qu'extraite (texte).</summary>
    public string DateEntree { get; set; } = string.Empty;
    public string TypeEntree { get; set; } = "Facture";

    /// <summary>Totaux déclarés sur la facture.</summary>
    public decimal TotalHt { get; set; }
    public decimal TotalTva { get; set; }
    public decimal TotalTtc { get; set; }
    public decimal TotalRemise { get; set; }
    public decimal TotalNet { get; set; }
    public decimal TotalPpa { get; set; }
    public decimal TotalShp { get; set; }

    public List<LigneItemDraft> LigneEntrees { get; set; } = new();
    public bool IsRemiseGlobale { get; set; }

    /// <summary>
    /// Fusionne un second résultat d'extraction (page suivante) au premier : le PREMIER
    /// REMPLI gagne pour l'en-tête, les totaux gardent le DERNIER extrait rempli
    /// (page de totaux), les LIGNES sont ADDITIONNÉES.
    /// </summary>
    public InvoiceParseResult FusionnerAvec(InvoiceParseResult? suivant)
    {
        // Merging changes this instance in place and returns it, so several pages can be chained.
        if (suivant is null) return this;

        // La validation est cumulative : une seule page hors sujet ou de mauvaise
        // qualité invalide l'ensemble.
        Validation.IsInvoice &= suivant.Validation.IsInvoice;
        Validation.QualityOk &= suivant.Validation.QualityOk;
        Validation.DocumentType = PremierRempli(Validation.DocumentType, suivant.Validation.DocumentType);
        Validation.RejectReason = PremierRempli(Validation.RejectReason, suivant.Validation.RejectReason);

        // Header text fields keep the first non-blank value, so a later page never overwrites a
        // supplier or number already read.
        FournisseurId = PremierRempli(FournisseurId, suivant.FournisseurId);
        Numero = PremierRempli(Numero, suivant.Numero);
        DateEntree = PremierRempli(DateEntree, suivant.DateEntree);
        TypeEntree = PremierRempli(TypeEntree, suivant.TypeEntree);
        Fournisseur.Nom = PremierRempli(Fournisseur.Nom, suivant.Fournisseur.Nom);
        Fournisseur.Adresse = PremierRempli(Fournisseur.Adresse, suivant.Fournisseur.Adresse);
        Fournisseur.Telephone = PremierRempli(Fournisseur.Telephone, suivant.Fournisseur.Telephone);
        Fournisseur.NumeroIdentificationFiscal = PremierRempli(Fournisseur.NumeroIdentificationFiscal, suivant.Fournisseur.NumeroIdentificationFiscal);
        Fournisseur.ArticleImposition = PremierRempli(Fournisseur.ArticleImposition, suivant.Fournisseur.ArticleImposition);
        Fournisseur.RegistreDeCommerce = PremierRempli(Fournisseur.RegistreDeCommerce, suivant.Fournisseur.RegistreDeCommerce);

        // A zero total counts as absent, so a real zero on a later page cannot replace an earlier
        // non-zero value.
        TotalHt = DernierRempli(TotalHt, suivant.TotalHt);
        TotalTva = DernierRempli(TotalTva, suivant.TotalTva);
        TotalTtc = DernierRempli(TotalTtc, suivant.TotalTtc);
        TotalRemise = DernierRempli(TotalRemise, suivant.TotalRemise);
        TotalNet = DernierRempli(TotalNet, suivant.TotalNet);
        TotalPpa = DernierRempli(TotalPpa, suivant.TotalPpa);
        TotalShp = DernierRempli(TotalShp, suivant.TotalShp);
        // A global discount flagged on any single page applies to the whole invoice.
        IsRemiseGlobale |= suivant.IsRemiseGlobale;

        // Lines are appended in page order; the same line read on two pages is kept twice.
        if (suivant.LigneEntrees is { Count: > 0 })
            LigneEntrees.AddRange(suivant.LigneEntrees);

        return this;
    }

    private static string PremierRempli(string actuel, string suivant)
        => string.IsNullOrWhiteSpace(actuel) ? (suivant ?? string.Empty) : actuel;

    private static decimal DernierRempli(decimal actuel, decimal suivant)
        => suivant != 0m ? suivant : actuel;
}
