namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>Un lot du stock disponible pour une facture.</summary>
public sealed record LotDisponible(
    int LigneEntreeId,
    string Produit,
    string Lot,
    string CodeBarre,
    DateTime? Expiration,
    decimal PrixVente,
    decimal Qte);

/// <summary>Un lot proposé pour la facture, avec la quantité à prendre et les textes affichés.</summary>
public sealed record LotProposeVue(LotDisponible Lot, decimal ASortir, bool PeremptionProche)
{
    /// <summary>
    /// The culture is fixed, so numbers use a decimal comma whatever the machine's culture: 2.5
    /// shows "2,5" and 3 shows "3".
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>« Lot 240316 » / « Lot — » si absent.</summary>
    public string LotTexte => string.IsNullOrWhiteSpace(Lot.Lot) ? "Lot —" : $"Lot {Lot.Lot}";

    /// <summary>
    /// Empty when there is no barcode, so no bare "CB" prefix appears.
    /// </summary>
    public string CodeBarreTexte => string.IsNullOrWhiteSpace(Lot.CodeBarre) ? "" : $"CB {Lot.CodeBarre}";

    /// <summary>
    /// Only month and year are shown; a null expiry gets its own text instead of an empty one.
    /// </summary>
    public string ExpirationTexte => Lot.Expiration is { } e ? "exp. " + e.ToString("MM/yyyy", Fr) : "sans péremption";

    public string StockTexte => "en stock " + Lot.Qte.ToString("0.##", Fr);

    /// <summary>
    /// Zero or a negative quantity gives empty text, the same rule as AASortir.
    /// </summary>
    public string ASortirTexte => ASortir > 0 ? "à prendre " + ASortir.ToString("0.##", Fr) : "";

    public bool AASortir => ASortir > 0;
}

/// <summary>Une vente locale avec les lots qu'elle a sortis.</summary>
public sealed record VenteLocale(
    int Id,
    DateTime Date,
    string Auteur,
    IReadOnlyList<LotSorti> Lots);

/// <summary>Un lot sorti par une vente.</summary>
public sealed record LotSorti(
    string CodeCnas,
    string Produit,
    string Lot,
    string CodeBarre,
    DateTime? Expiration,
    decimal Qte);
