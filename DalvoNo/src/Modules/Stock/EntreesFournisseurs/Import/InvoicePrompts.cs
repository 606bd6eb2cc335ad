namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Prompt de la passe 1 (lecture de la facture). Les noms du schéma JSON reprennent les propriétés de
/// <see cref="InvoiceParseResult"/>, <see cref="InvoiceValidation"/>, <see cref="FournisseurDraft"/> et
/// <see cref="LigneItemDraft"/>.
/// </summary>
public static class InvoicePrompts
{
    /// <param name="indices">Corrections déjà faites par le pharmacien (vide s'il n'y en a pas).</param>
    public static string Extraction(string? indices) => @"Tu es un pharmacien algérien. Les images sont les pages d'une facture (ou d'un BL) d'achat
d'un fournisseur de produits pharmaceutiques.

VALIDATION : si ce n'est PAS une facture/BL d'achat, ou si l'image est inexploitable : mets IsInvoice ou
QualityOk à false, remplis DocumentType + RejectReason (message FR), laisse LigneEntrees vide.

Recopie les valeurs imprimées, ne calcule rien. Nombres au format 1234.56. Dates jj/mm/aaaa.
Une ligne imprimée = une entrée de LigneEntrees, dans l'ordre ; NumeroLigne = le numéro imprimé (0 si absent).
ProduitId et FournisseurId restent vides. QteUg = unités gratuites. TypeEntree = ""Facture"" ou ""BL"".
Ligne douteuse : IsUncertain = true et UncertaintyReason en FR.

Réponse : JSON UNIQUEMENT :
{
  ""Validation"": { ""IsInvoice"": true, ""QualityOk"": true, ""DocumentType"": """", ""RejectReason"": """" },
  ""FournisseurId"": """",
  ""Fournisseur"": { ""Nom"": """", ""Adresse"": """", ""Telephone"": """", ""NumeroIdentificationFiscal"": """", ""ArticleImposition"": """", ""RegistreDeCommerce"": """" },
  ""Numero"": """", ""DateEntree"": """", ""TypeEntree"": ""Facture"",
  ""TotalHt"": 0, ""TotalTva"": 0, ""TotalTtc"": 0, ""TotalRemise"": 0, ""TotalNet"": 0, ""TotalPpa"": 0, ""TotalShp"": 0,
  ""IsRemiseGlobale"": false,
  ""LigneEntrees"": [ { ""NumeroLigne"": 0, ""ProduitId"": """", ""NomCommercial"": """", ""Qte"": 0, ""QteUg"": 0,
    ""TypeBonus"": 0, ""ValeurBonus"": 0, ""Lot"": """", ""Expiration"": """", ""PrixHt"": 0, ""Shp"": 0, ""Ppa"": 0,
    ""Tva"": 0, ""Remise"": 0, ""IsUncertain"": false, ""UncertaintyReason"": """" } ]
}" + (string.IsNullOrWhiteSpace(indices) ? string.Empty : "\n\n" + indices);
}
