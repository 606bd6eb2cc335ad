/*
 * Describes one cube query: a date-key range, the measure, the row and column axes with the time
 * granularity, and per-dimension lists of selected values.
 */
using System.Collections.Generic;

namespace DalvoNo.Modules.Statistiques.Query
{
    public class FiltreCube
    {
        public int DuDateKey { get; set; }
        public int AuDateKey { get; set; }
        public MesureCube Mesure { get; set; }
        public DimensionCube AxeLigne { get; set; }
        /// <summary>
        /// Unless set, columns split by sales channel and time is grouped by month. AxeLigne and
        /// Mesure get their enums' default value.
        /// </summary>
        public DimensionCube AxeColonne { get; set; } = DimensionCube.Canal;
        public Granularite Granularite { get; set; } = Granularite.Mois;
        /// <summary>
        /// These lists default to null.
        /// </summary>
        public IReadOnlyList<string> Canaux { get; set; }
        public IReadOnlyList<string> Organismes { get; set; }
        public IReadOnlyList<string> Categories { get; set; }
        public IReadOnlyList<string> Origines { get; set; }
        public IReadOnlyList<System.Guid> Fournisseurs { get; set; }
    }
}
