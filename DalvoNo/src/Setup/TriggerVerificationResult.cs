/*
 * Gathers expected, found, missing and disabled trigger name lists for one check.
 */
using System.Collections.Generic;

namespace DalvoNo.Setup
{
    /// <summary>Résultat de la vérification des triggers.</summary>
    public class TriggerVerificationResult
    {
        public List<string> Expected { get; } = new();
        public List<string> Found { get; } = new();
        public List<string> Missing { get; } = new();
        public List<string> Disabled { get; } = new();
        /// <summary>
        /// Only Missing and Disabled matter here; a fresh result with empty lists is healthy.
        /// </summary>
        public bool IsHealthy => Missing.Count == 0 && Disabled.Count == 0;
    }
}
