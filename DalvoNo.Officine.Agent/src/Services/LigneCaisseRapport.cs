namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Rendu d'une ligne du rapport de caisse, libellée par <see cref="TotalCaisse.Libelle"/>.
/// </summary>
internal static class LigneCaisseRapport
{
    public static string Ligne(TotalCaisse t)
    {
        var ligne = $"{t.Libelle} : {t.Total:N2}  ·  {t.Nombre} op.";
        // Without credit operations the line stops after the total and count.
        if (t.NombreCredit == 0) return ligne;

        // A negative balance means more was paid than owed, e.g. 120 paid on 100 owed shows credit
        // reduced by 20.00.
        return t.ResteACredit >= 0
            ? ligne + $"  ·  reste à crédit : {t.ResteACredit:N2} sur {t.Credit:N2} dus ({t.NombreCredit} op.)"
            : ligne + $"  ·  crédit réduit de {-t.ResteACredit:N2} " +
              $"(versé {t.Regle:N2} pour {t.Credit:N2} dus, {t.NombreCredit} op.)";
    }
}
