namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

/// <summary>
/// Les issues d’un appel et la relance qu’elles déclenchent. « PasDeReponse » redemande un appel,
/// « VaRevenir » marque le patient comme contacté, les autres le classent.
/// </summary>
public static class SuiviChronique
{
    public const string PasDeReponse = "PasDeReponse";
    public const string VaRevenir = "VaRevenir";
    public const string ServiAilleurs = "ServiAilleurs";
    public const string TraitementArrete = "TraitementArrete";
    public const string Decede = "Decede";

    /// <summary>Au-delà, un patient joint mais qui n’est pas revenu redemande un appel.</summary>
    public const int RelanceApresJours = 14;

    /// <summary>Les issues dans l’ordre où elles sont proposées.</summary>
    public static readonly IReadOnlyList<(string Code, string Libelle)> Issues = new[]
    {
        (PasDeReponse, "Pas de réponse"),
        (VaRevenir, "Joint : va revenir"),
        (ServiAilleurs, "Se sert ailleurs"),
        (TraitementArrete, "Traitement arrêté"),
        (Decede, "Décédé"),
    };

    public static string LibelleIssue(string? code) =>
        Issues.FirstOrDefault(i => i.Code == code).Libelle ?? (string.IsNullOrWhiteSpace(code) ? "Appel" : code);

    /// <summary>
    /// Le premier appel porté à cette fin de traitement décide de tout. Un appel sans réponse
    /// redemande l’appel.
    /// </summary>
    public static EtatSuiviChronique Etat(IEnumerable<ContactChronique> contacts, DateTime fin, DateTime aujourdhui)
    {
        // Only calls made for this same end of treatment count. If the patient renews and then
        // lapses again, the end date changes and the follow-up starts over.
        var appel = contacts.FirstOrDefault(c => c.FinTraitement.Date == fin.Date);
        if (appel is null)
        {
            return EtatSuiviChronique.AContacter;
        }

        return appel.Issue switch
        {
            ServiAilleurs or TraitementArrete or Decede => EtatSuiviChronique.Classe,
            PasDeReponse => EtatSuiviChronique.AContacter,
            _ => (aujourdhui.Date - appel.Date.Date).TotalDays >= RelanceApresJours
                ? EtatSuiviChronique.AContacter
                : EtatSuiviChronique.Contacte
        };
    }
}
