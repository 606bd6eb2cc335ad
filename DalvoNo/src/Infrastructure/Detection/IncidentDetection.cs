namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Incident de chiffrement (<c>incident.json</c> dans <see cref="DossierDetection.Dossier"/>).
/// L'<see cref="Id"/> est l'instant du premier signe (<c>yyyyMMdd-HHmmss</c>). Un incident reste
/// ouvert tant qu'il n'est pas clos (<see cref="DossierDetection.CloreIncident"/>).
/// </summary>
public sealed class IncidentDetection
{
    /// <summary>Au-delà, les signes supplémentaires sont seulement comptés.</summary>
    public const int MaxSignes = 40;

    /// <summary>Instant du premier signe, <c>yyyyMMdd-HHmmss</c>.</summary>
    public string Id { get; set; }

    public DateTime OuvertLe { get; set; }

    /// <summary>Poste observé.</summary>
    public string Poste { get; set; }

    /// <summary>Dernier signe reçu.</summary>
    public DateTime DernierSigneLe { get; set; }

    /// <summary>Signes retenus, dans l'ordre d'arrivée (<see cref="MaxSignes"/> max).</summary>
    public List<string> Signes { get; set; } = new();

    /// <summary>
    /// Count of new distinct signs refused once MaxSignes was reached.
    /// </summary>
    public int SignesSupplementaires { get; set; }

    /// <summary>Instant de dépôt de l'alerte (null tant qu'elle n'a pas été déposée).</summary>
    public DateTime? AlerteEnvoyeeLe { get; set; }

    public int Rappels { get; set; }

    public DateTime? DernierRappelLe { get; set; }

    public DateTime? ClosLe { get; set; }
    public string MotifCloture { get; set; }
    public bool EstOuvert => ClosLe == null;

    /// <summary>Ajoute les signes nouveaux (dédoublonnés) jusqu'à <see cref="MaxSignes"/>.</summary>
    public void AjouterSignes(IEnumerable<string> signes, DateTime quand)
    {
        // A null list adds nothing; only the date logic below still runs.
        foreach (var s in signes ?? Array.Empty<string>())
        {
            // Blank and already present signs are ignored, so a repeated verdict does not count as
            // extra signs.
            if (string.IsNullOrWhiteSpace(s) || Signes.Contains(s)) continue;
            if (Signes.Count >= MaxSignes) { SignesSupplementaires++; continue; }
            Signes.Add(s);
        }
        // Kept as the latest time even if verdicts arrive out of order.
        if (quand > DernierSigneLe) DernierSigneLe = quand;
    }
}
