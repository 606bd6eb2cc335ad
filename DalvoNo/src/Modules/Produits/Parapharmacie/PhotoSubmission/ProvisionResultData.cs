namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

/// <summary>
/// Attribut retourné par le serveur pour un produit provisionné (label + valeur traduite).
/// </summary>
public sealed class ProvisionAttribut
{
    public string  NomTechnique { get; init; } = "";  // ex: "contenance"
    public string  Label        { get; init; } = "";  // ex: "Contenance"
    /// <summary>
    /// Null when the server sent no string value, including numbers or JSON null.
    /// </summary>
    public string? Valeur       { get; init; }        // ex: "50 ml" — null si inconnue
}

public sealed class ProvisionResultData
{
    public Guid?   CommittedProductId { get; set; }
    public string? Verdict            { get; set; }
    public decimal? VerdictConfidence { get; set; }
    /// <summary>
    /// Set either from the nested verdict object or from the root; the root value wins.
    /// </summary>
    public string? VerdictReason      { get; set; }  // centralized human-readable reason for any non-approved verdict
    public string? NomCommercial      { get; set; }
    public string? Fabricant          { get; set; }
    public string? Gamme              { get; set; }
    public string? CategorieNom       { get; set; }
    public string? FormeNom           { get; set; }
    public List<ProvisionAttribut> Attributs { get; } = new();

    /// <summary>
    /// Exact, case-sensitive match on the server string; any other verdict, including null, counts
    /// as neither.
    /// </summary>
    public bool IsApproved  => Verdict == "approved";
    public bool IsDuplicate => Verdict == "duplicate";
}
