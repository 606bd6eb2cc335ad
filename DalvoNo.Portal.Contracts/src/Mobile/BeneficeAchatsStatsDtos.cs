#nullable disable

using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Бенефис за год: помесячные строки и синтез.</summary>
public record BeneficeStatsDto(int Annee, IReadOnlyList<BeneficeMoisStatDto> Mois, SyntheseStatDto? Synthese = null);

/// <summary>Одна строка разреза по типу товара.</summary>
public record AchatTypeStatDto(string Type, decimal Net, decimal Tva, decimal Qte);

/// <summary>Одна строка по фирмам.</summary>
public record AchatFournisseurStatDto(int Rang, string Fournisseur, decimal Net, decimal Qte);

/// <summary>Одна строка по месяцам.</summary>
public record AchatMoisStatDto(int Annee, int Mois, decimal Net);

/// <summary>
/// Сводка закупок за период: срезы по типу, по фирме и по месяцам, а также итоговый Synthese.
/// </summary>
public record RepartitionAchatsStatsDto(
    DateOnly Du, DateOnly Au,
    IReadOnlyList<AchatTypeStatDto> ParType,
    IReadOnlyList<AchatFournisseurStatDto> ParFournisseur,
    IReadOnlyList<AchatMoisStatDto> ParMois,
    SyntheseStatDto? Synthese = null);

/// <summary>Одна строка долга перед фирмой: долг, сумма закупок и сумма оплат.</summary>
public record DetteFournisseurStatDto(int Rang, string Fournisseur, decimal Dette, decimal TotalAchats, decimal TotalPaye);
