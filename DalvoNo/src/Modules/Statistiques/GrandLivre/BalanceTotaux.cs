/*
 * Debit and credit totals of a balance, with their difference Ecart, each also formatted to two
 * decimals followed by DA.
 */
namespace DalvoNo.Modules.Statistiques.GrandLivre;

public class BalanceTotaux
{
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }

    public string TotalDebitStr => $"{TotalDebit:N2} DA";
    public string TotalCreditStr => $"{TotalCredit:N2} DA";

    public decimal Ecart => TotalDebit - TotalCredit;
    public string EcartStr => $"{Ecart:N2} DA";
}
