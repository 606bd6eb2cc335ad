namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

using System.Globalization;
using System.Windows.Data;

/// <summary>Période de rapprochement proposée à l'utilisateur (nombre de jours et libellé affiché).</summary>
public sealed record PeriodeRapprochement(int Jours, string Libelle)
{
    public static readonly PeriodeRapprochement[] Toutes =
    [
        new(7, "7 derniers jours"),
        new(30, "30 derniers jours"),
        new(90, "3 derniers mois"),
        new(365, "12 derniers mois")
    ];

    /// <summary>
    /// Lists and combo boxes show the label, not the record's default text.
    /// </summary>
    public override string ToString() => Libelle;
}

/// <summary>Statut d'import d'une facture à partir du n° de bénéficiaire, du crochet et du bilan ; sans bilan, le crochet
/// « A » vaut non importée, tout autre crochet un statut inconnu.</summary>
public sealed class StatutImportConverter : IMultiValueConverter
{
    public static readonly StatutImportConverter Instance = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than three bound values give Inconnu instead of an index error.
        if (values == null || values.Length < 3) return StatutImportFacture.Inconnu;
        var numBen = values[0] as string;
        // A value that is not a char becomes null here, so the status is unknown.
        var crochet = values[1] as char?;
        var resultat = values[2] as BilanNonImportees;
        // Without a bilan, only crochet 'A' is known to mean not imported; every other crochet,
        // including none, stays unknown.
        return resultat?.StatutDe(numBen, crochet) ?? (crochet == 'A' ? StatutImportFacture.NonImportee : StatutImportFacture.Inconnu);
    }

    /// <summary>
    /// The converter works one way only.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
