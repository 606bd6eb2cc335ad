using System.Globalization;

namespace DalvoNo.Modules.Taches;

/// <summary>Un collaborateur vu par le suivi.</summary>
public sealed class EmployeSuiviEntree
{
    public int EmployeId { get; init; }
    public string Nom { get; init; } = "";

    public EtatPresence Presence { get; init; }
}

/// <summary>
/// Indicateurs d'un employé sur le suivi.
/// </summary>
public sealed class IndicateursEmploye
{
    public string Nom { get; init; } = "";

    public int? EmployeId { get; init; }
    public EtatPresence Presence { get; init; }

    public int PrevuesAujourdhui { get; set; }
    public int FaitesAujourdhui { get; set; }
    public int Ouvertes { get; set; }
    public int EnRetard { get; set; }
    public int EnCours { get; set; }
    public int Bloquees { get; set; }
    public int AValider { get; set; }
    public int NonVues { get; set; }
    public int Programmees { get; set; }

    public double? DelaiMoyenPriseMinutes { get; set; }
    public double? DelaiMoyenRealisationMinutes { get; set; }
    public int? TauxALHeure { get; set; }
    public int FaitesPeriode { get; set; }
    public int Refus { get; set; }

    /// <summary>
    /// Rounded percentage; with nothing planned today it shows 0 instead of dividing by zero.
    /// </summary>
    public int AvancementJour =>
        PrevuesAujourdhui == 0 ? 0 : (int)Math.Round(100.0 * FaitesAujourdhui / PrevuesAujourdhui);

    /// <summary>« Prise en ~5 min · finie en ~18 min · 70 % à l'heure », sur la période.</summary>
    public string DelaisLibelle
    {
        get
        {
            var morceaux = new List<string>();
            if (DelaiMoyenPriseMinutes is not null)
                morceaux.Add("Prise en ~" + SuiviTaches.DelaiLisible(DelaiMoyenPriseMinutes));
            if (DelaiMoyenRealisationMinutes is not null)
                morceaux.Add("finie en ~" + SuiviTaches.DelaiLisible(DelaiMoyenRealisationMinutes));
            if (TauxALHeure is not null)
                morceaux.Add(TauxALHeure + " % à l'heure");
            if (morceaux.Count == 0)
                return "Pas encore de tâche terminée sur la période";

            // Majuscule au début ; espaces insécables pour que chaque morceau reste d'un bloc.
            morceaux[0] = char.ToUpper(morceaux[0][0], CultureInfo.GetCultureInfo("fr-FR"))
                + morceaux[0][1..];
            // Replacing every space with a non-breaking one keeps each piece on one line; only the
            // separators can wrap.
            return string.Join(" · ", morceaux.Select(m => m.Replace(' ', '\u00A0')));
        }
    }

    /// <summary>Ordre des cartes : ce qui demande une décision remonte.</summary>
    public int Urgence => Bloquees * 1000 + AValider * 100 + EnRetard * 10 + NonVues;
}
