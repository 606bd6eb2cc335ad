namespace DalvoNo.Portal.Contracts.Mobile;

public enum CanalVente
{
    /// <summary>
    /// Only two channels exist; Libre is the default value of an unset field.
    /// </summary>
    Libre,
    Chifa,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Comptoir = Libre,
}

/// <summary>Motifs de rejet d'une ligne de vente ou de retour.</summary>
public static class MotifRejetLigne
{
    /// <summary>
    /// Reason codes are lowercase snake_case strings, matched exactly by clients to show the
    /// rejection.
    /// </summary>
    public const string LotIntrouvable = "lot_introuvable";
    public const string StockInsuffisant = "stock_insuffisant";
    public const string PrixChange = "prix_change";
    public const string Perime = "perime";
    public const string Psychotrope = "psychotrope";
    public const string QteInvalide = "qte_invalide";
    public const string RetourExcessif = "retour_excessif";
}
