/*
 * One account row of the balance. Solde is Debit − Credit. A zero debit or credit displays as a
 * dash, and Sens is D when Solde ≥ 0, otherwise C.
 */
using System;

namespace DalvoNo.Modules.Statistiques.GrandLivre;

public class LigneBalance
{
    public string Compte { get; set; }
    public string Libelle { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public bool EstSoldeTiers { get; set; }

    public decimal Solde => Debit - Credit;

    public string DebitStr => Debit != 0m ? $"{Debit:N2}" : "—";
    public string CreditStr => Credit != 0m ? $"{Credit:N2}" : "—";
    public string SoldeStr => (Solde >= 0m ? "" : "-") + $"{Math.Abs(Solde):N2}";
    public string SensStr => Solde >= 0m ? "D" : "C";
}
