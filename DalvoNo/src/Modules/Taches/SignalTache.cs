namespace DalvoNo.Modules.Taches;

/// <summary>Un signal détecté par un veilleur, à matérialiser par le moteur.</summary>
public sealed class SignalTache
{
    /// <summary>
    /// Stable identity used by the engine to match a signal with its existing task; empty by
    /// default.
    /// </summary>
    public string Cle { get; init; } = "";
    public string Titre { get; init; } = "";

    public string? Consigne { get; init; }

    /// <summary>Lien vers l'objet source (type + id).</summary>
    public string? ObjetType { get; init; }
    public string? ObjetId { get; init; }

    /// <summary>
    /// Higher is more urgent; the chronic watcher only sets 0 or 1.
    /// </summary>
    public int Priorite { get; init; }

    public DateTime? Echeance { get; init; }
    public decimal? Compteur { get; init; }
    public string? Unite { get; init; }

    public int? EmployePrefere { get; init; }

    /// <summary>Depuis quand le signal existe.</summary>
    public DateTime Depuis { get; init; }

    public string? Destinataire { get; init; }

    public bool ValidationAdmin { get; init; }

    /// <summary>Preuve exigée à la clôture.</summary>
    public string? PreuveExigee { get; init; }

    /// <summary>
    /// No initialiser, so it is null unless the watcher sets it, and the chronic watcher never
    /// does.
    /// </summary>
    public IReadOnlyList<string> Etapes { get; init; }
}
