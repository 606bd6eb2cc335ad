namespace DalvoNo.Modules.Employes.Roles
{
    /// <summary>État d'un droit d'un employé par rapport à son rôle.</summary>
    public enum EtatDroit
    {
        NonAccorde,
        AccordeParLeRole,
        ExceptionAccordee,
        ExceptionRetiree,
    }

    /// <summary>
    /// Règles du droit effectif d'un employé : le rôle accorde, l'exception de l'employé
    /// (null = aucune) l'emporte ; seule une exception qui s'écarte du rôle est retenue.
    /// </summary>
    public static class DroitsEffectifs
    {
        public static bool Effectif(bool roleAccorde, bool? exception) => exception ?? roleAccorde;

        public static EtatDroit Etat(bool roleAccorde, bool? exception) => (roleAccorde, exception) switch
        {
            (false, true) => EtatDroit.ExceptionAccordee,
            (true, false) => EtatDroit.ExceptionRetiree,
            (true, _) => EtatDroit.AccordeParLeRole,
            _ => EtatDroit.NonAccorde,
        };

        /// <summary>L'exception à retenir pour une case cochée ou non : null si elle suit le rôle.</summary>
        public static bool? ExceptionPour(bool roleAccorde, bool coche) => coche == roleAccorde ? null : coche;

        /// <summary>Retraits portant sur un droit que le rôle n'accorde pas : ils ne retirent rien.</summary>
        public static IEnumerable<int> RetraitsSansObjet(IReadOnlyDictionary<int, bool> exceptions, ISet<int> parRole) =>
            exceptions.Where(e => !e.Value && !parRole.Contains(e.Key)).Select(e => e.Key);

        public static string Marque(EtatDroit etat) => etat switch
        {
            EtatDroit.ExceptionAccordee => "+",
            EtatDroit.ExceptionRetiree => "−",
            _ => string.Empty,
        };

        public static string Libelle(EtatDroit etat) => etat switch
        {
            EtatDroit.AccordeParLeRole => "Accordé par le rôle",
            EtatDroit.ExceptionAccordee => "Accordé à cet employé en plus de son rôle",
            EtatDroit.ExceptionRetiree => "Retiré à cet employé malgré son rôle",
            _ => "Non accordé par le rôle",
        };
    }
}
