namespace DalvoNo.Infrastructure.Detection;

/// <summary>Texte de l'alerte d'un incident de chiffrement.</summary>
public static class MessageAlerteChiffrement
{
    /// <summary>Poste, premier signe, puis au plus <paramref name="maxSignes"/> signes ; le reste est compté.</summary>
    public static IReadOnlyList<string> Lignes(IncidentDetection incident, DateTime maintenant, int maxSignes)
    {
        var lignes = new List<string>
        {
            $"Poste : {incident.Poste}",
            $"Premier signe : {incident.OuvertLe:dd/MM/yyyy HH:mm:ss} (il y a {(int)(maintenant - incident.OuvertLe).TotalMinutes} min)",
        };
        lignes.AddRange(incident.Signes.Take(maxSignes));
        var reste = incident.Signes.Count - Math.Min(maxSignes, incident.Signes.Count) + incident.SignesSupplementaires;
        if (reste > 0) lignes.Add($"… et {reste} autre(s) signe(s)");
        return lignes;
    }

    /// <summary>Premier signe et nombre de signes, sur une ligne.</summary>
    public static string Resume(IncidentDetection incident) =>
        $"{incident.Signes.FirstOrDefault()} ({incident.Signes.Count + incident.SignesSupplementaires} signe(s))";

    /// <summary>Une alerte par incident.</summary>
    public static string CleAlerte(IncidentDetection incident) => "chiffrement:" + incident.Poste + ":" + incident.Id;
}
