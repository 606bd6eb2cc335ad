using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Point d'une série temporelle ou catégorielle : clé numérique + libellé + valeur.</summary>
public record SeriePointMobileDto(int Cle, string Label, decimal Valeur);

/// <summary>Série nommée (CA, Marge, évolution) avec ses points + agrégats.</summary>
public record SerieMobileDto(
    string Nom,
    IReadOnlyList<SeriePointMobileDto> Points,
    decimal Total,
    decimal Min,
    decimal Max,
    decimal Moyenne);

/// <summary>Une ligne de répartition (catégorie ou produit) avec sa part.</summary>
public record RepartitionMobileDto(string Libelle, decimal CA, decimal Marge, int NbVentes, double Pct);

/// <summary>Une ligne du classement employés (CA + Marge + TauxMarge calculé côté serveur).</summary>
public record LeaderboardLigneMobileDto(
    int Rang,
    int EmployeId,
    string Nom,
    decimal CA,
    decimal Marge,
    decimal Unites,
    int NbVentes,
    double TauxMarge);

/// <summary>
/// Fraîcheur des rollups — permet à l'app de signaler "données au <heure>" ou de relancer un rafraîchissement
/// si des rollups sont en attente de recalcul.
/// </summary>
public record FraicheurDto(
    int RecalculsEnAttente,
    DateTime? PlusAncienRecalculUtc,
    DateTime CalculeLeUtc);
