using System;

namespace DalvoNo.Portal.Contracts.Agent;

/// <summary>
/// Statut du quota IA d'une officine sur le mois courant.
/// </summary>
public record QuotaIaDto(int Quota, int Utilise)
{
    /// <summary>Scans restants ce mois = max(0, Quota - Utilise).</summary>
    public int Restant => Math.Max(0, Quota - Utilise);

    /// <summary>Vrai quand le quota est atteint.</summary>
    public bool Epuise => Restant == 0;
}
