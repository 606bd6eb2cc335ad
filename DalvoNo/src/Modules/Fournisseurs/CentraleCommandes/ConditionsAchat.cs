using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>Conditions d'un achat fournisseur (tarif, net, bonus, date).</summary>
/// <param name="FacteurRemisePiece">Facteur de remise appliqué au net de la ligne.
/// Vaut 1 sans remise globale.</param>
/// <param name="EstBL">true = commande BL (livré) ; false = bordereau normal.</param>
/// <param name="PrixVente">Prix de vente de la ligne ; 0 = non renseigné.</param>
/// <param name="UgPerdue">Texte « UG perdue » lu du bordereau ; null si absent.</param>
public sealed record ConditionsAchat(
    decimal Tarif,
    decimal Net,
    TypeBonus TypeBonus,
    decimal ValeurBonus,
    DateTime Date,
    decimal QtePayee = 0m,
    decimal FacteurRemisePiece = 1m,
    bool EstBL = false,
    decimal PrixVente = 0m,
    string? UgPerdue = null)
{
    /// <summary>UG par boîte payée (dérivé : ValeurBonus / QtePayee).</summary>
    public decimal UgParBoitePayee =>
        TypeBonus == TypeBonus.UG_Qte && ValeurBonus > 0 && QtePayee > 0
            ? ValeurBonus / QtePayee
            : 0m;

    /// <summary>
    /// Both offer parts are non-zero only for UG_Qte with ValeurBonus and QtePayee both above 0.
    /// For example, "30+3" gives OffrePayees 30, OffreGratuites 3, and UgParBoitePayee 0.1.
    /// </summary>
    public decimal OffreGratuites =>
        TypeBonus == TypeBonus.UG_Qte && QtePayee > 0
            ? ValeurBonus
            : 0m;

    public decimal OffrePayees =>
        TypeBonus == TypeBonus.UG_Qte && ValeurBonus > 0
            ? QtePayee
            : 0m;

    /// <summary>
    /// Net de la ligne pour <paramref name="q"/> unités commandées. Avec une offre
    /// "payées+offertes", les gratuités sont ramenées à la quantité commandée
    /// (GratuitesOffre) ; sinon la valeur du bonus est utilisée telle quelle.
    /// Le facteur de remise pièce est appliqué au résultat.
    /// </summary>
    public decimal NetA(decimal q)
    {
        // The free units are scaled to q only for a payées+offertes offer. Otherwise ValeurBonus
        // is passed unchanged, whatever the bonus type.
        decimal offreUg = OffrePayees > 0 ? LigneCommandeSet.GratuitesOffre(q, OffreGratuites, OffrePayees) : ValeurBonus;
        return LigneCommandeSet.Arrondi(LigneCommandeSet.NetParBoite(Tarif, TypeBonus, offreUg, q) * FacteurRemisePiece);
    }

    /// <summary>
    /// Ratio du net bordereau sur le net calculé (NetParBoite). Vaut 1 sans remise
    /// globale, quand le tarif, le net lu ou le net calculé sont nuls, ou quand le
    /// ratio n'est pas dans ]0 ; 0,999[.
    /// </summary>
    internal static decimal FacteurDe(bool remiseGlobale, decimal tarif, TypeBonus type, decimal valeur, decimal qtePayee, decimal net)
    {
        // A zero or negative tarif or net means there is no usable ratio, so no discount factor is
        // applied.
        if (!remiseGlobale || tarif <= 0 || net <= 0) return 1m;
        decimal netCalcule = LigneCommandeSet.NetParBoite(tarif, type, valeur, qtePayee);
        if (netCalcule <= 0) return 1m;
        // The ratio is rounded to 4 places before the bounds check. For example, 9/10 gives 0.9,
        // while 9.995/10 gives 0.9995 and falls back to 1. A near-equal net or a higher net counts
        // as no discount.
        decimal r = Math.Round(net / netCalcule, 4);
        return r is > 0m and < 0.999m ? r : 1m;
    }

    /// <summary>"payées+offertes" pour UG_Qte — ex: "30+3"; sinon null.</summary>
    public string? UgOffreLibelle =>
        TypeBonus == TypeBonus.UG_Qte && ValeurBonus > 0 && QtePayee > 0
            ? $"{QtePayee:0.##}+{ValeurBonus:0.##}"
            : null;
}
