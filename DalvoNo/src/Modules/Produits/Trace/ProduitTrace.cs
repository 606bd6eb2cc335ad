using System.Globalization;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Une part du flux par famille de mouvement (pastille du cartouche).</summary>
/// <param name="Libelle">Libellé affiché (ex. "en vente", "ajustement lot").</param>
/// <param name="Qte">Quantité cumulée sur la fenêtre.</param>
/// <param name="Part">Part de la fenêtre entre 0 et 1.</param>
/// <param name="Famille">Famille canonique ; null pour les sortants sans facette.</param>
public sealed record PartFlux(string Libelle, decimal Qte, double Part, FamilleMouvement? Famille = null)
{
    /// <summary>Part affichée en pourcentage arrondi sans décimale.</summary>
    public string PartTexte => Part.ToString("P0", CultureInfo.GetCultureInfo("fr-FR"));
}

/// <summary>Une barre du sparkline : un mois glissant de la fenêtre.</summary>
/// <param name="Mois">Premier jour du mois.</param>
/// <param name="Qte">Quantité vendue sur le mois.</param>
/// <param name="Hauteur">Hauteur affichée de la barre.</param>
public sealed record BarreMois(DateTime Mois, decimal Qte, double Hauteur)
{
    /// <summary>Libellé de l'axe horizontal : mois abrégé en français, point final retiré.</summary>
    public string Libelle => Mois.ToString("MMM", CultureInfo.GetCultureInfo("fr-FR")).TrimEnd('.');

    /// <summary>Infobulle de la barre : mois en toutes lettres puis quantité vendue sur ce mois.</summary>
    public string Infobulle => $"{Mois.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR"))} : {Qte:0.##} vendu(s)";
}

/// <summary>Un client principal de la fenêtre.</summary>
/// <param name="ClientId">Identifiant du client, null pour la ligne agrégée d'anonymes.</param>
/// <param name="Nom">Nom d'affichage du client.</param>
/// <param name="Qte">Quantité vendue.</param>
/// <param name="Passages">Nombre de passages distincts.</param>
/// <param name="Dernier">Date du dernier passage de ce client.</param>
public sealed record ClientTrace(
    int? ClientId,
    string Nom,
    decimal Qte,
    int Passages,
    DateTime Dernier);
