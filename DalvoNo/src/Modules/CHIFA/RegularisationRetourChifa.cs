namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Décision de régularisation d'un retour remboursé : une action,
/// plus la quantité qu'elle porte.
/// </summary>
public readonly record struct PlanRegularisation(
    ActionRegularisation Action,
    decimal Quantite)
{
    public static readonly PlanRegularisation Aucun = new(ActionRegularisation.Rien, 0m);
}

/// <summary>
/// Calcule la variation entre la quantité retournée et celle déjà prise en compte :
/// variation nulle, rien à faire ;
/// variation positive, on ajoute à la ligne existante ou on crée la ligne ;
/// variation négative, on diminue la ligne existante ou on la retire si la
/// quantité restante tombe à zéro ou moins.
/// </summary>
public static class RegularisationRetourChifa
{
    public static PlanRegularisation Planifier(decimal retourne, decimal dejaDouble, decimal? qteVente)
    {
        // Only the difference from the quantity already recorded is applied, so replaying the same
        // return yields no action.
        decimal variation = retourne - dejaDouble;
        if (variation == 0m)
            return PlanRegularisation.Aucun;
        if (variation > 0m)
            return new(qteVente is null ? ActionRegularisation.Creer : ActionRegularisation.Ajouter,
                       variation);
        // A negative variation with no existing line does nothing; otherwise the line keeps the
        // new total, e.g. 5 sold and -2 gives Diminuer 3, and -5 or less gives Retirer.
        return qteVente is decimal existante
            ? (existante + variation <= 0m
                ? new PlanRegularisation(ActionRegularisation.Retirer, 0m)
                : new PlanRegularisation(ActionRegularisation.Diminuer,
                                         existante + variation))
            : PlanRegularisation.Aucun;
    }
}
