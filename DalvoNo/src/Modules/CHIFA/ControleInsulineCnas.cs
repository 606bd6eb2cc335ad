namespace DalvoNo.Modules.CHIFA;

/// <summary>Règle CNAS de l'insuline : remboursée à l'enfant, ou quand elle figure au traitement spécifique de l'assuré.</summary>
public static class ControleInsulineCnas
{
    public const int AgeEnfant = 16;

    public static bool EstInsuline(string? dci) =>
        dci != null && dci.Contains("INSULIN", StringComparison.OrdinalIgnoreCase);

    /// <summary>Âge révolu à la date donnée ; null si la date de naissance ne se lit pas.</summary>
    public static int? AgeEnAnnees(string? dateNaissance, DateTime aujourdhui)
    {
        if (!DateTime.TryParse(dateNaissance, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out var n) || n.Date > aujourdhui.Date)
            return null;
        var age = aujourdhui.Year - n.Year;
        return n.Date > aujourdhui.Date.AddYears(-age) ? age - 1 : age;
    }

    public static bool EstCouverte(int? age, bool insulineDansTraitementSpecifique) =>
        insulineDansTraitementSpecifique || age < AgeEnfant;

    public static string Message(string nom, int? age) =>
        $"{nom} : insuline hors traitement spécifique de l'assuré{(age is { } a ? $" ({a} ans)" : "")}, non remboursée par la CNAS.";
}
