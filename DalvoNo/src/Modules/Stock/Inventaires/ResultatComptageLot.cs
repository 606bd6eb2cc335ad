namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>Résultat d'un comptage appliqué à un lot.</summary>
public sealed record ResultatComptageLot(decimal QteAvant, decimal QteApres, decimal QteDiff, decimal TotalDiff);
