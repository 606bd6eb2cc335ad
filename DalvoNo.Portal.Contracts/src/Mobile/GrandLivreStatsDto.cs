/*
 * Records for a date-bounded account balance, holding debit and credit lines per account with
 * stored totals and an optional synthesis that defaults to null.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record LigneBalanceDto(
    string Compte,
    string? Libelle,
    decimal Debit,
    decimal Credit,
    bool EstSoldeTiers);

public record GrandLivreStatsDto(
    DateOnly Du,
    DateOnly Au,
    IReadOnlyList<LigneBalanceDto> Lignes,
    decimal TotalDebit,
    decimal TotalCredit,
    SyntheseStatDto? Synthese = null);
