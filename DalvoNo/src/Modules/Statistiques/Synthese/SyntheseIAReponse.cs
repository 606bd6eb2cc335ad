using System.Collections.Generic;

namespace DalvoNo.Modules.Statistiques.Synthese;

/// <summary>
/// Réponse attendue de l'IA (JSON strict).
/// </summary>
public sealed class SyntheseIAReponse
{
    /// <summary>
    /// Initialised to empty lists so a JSON reply missing a key deserialises to empty rather than
    /// null.
    /// </summary>
    public List<string> Conclusions { get; set; } = new();
    public List<string> Recommandations { get; set; } = new();
}
