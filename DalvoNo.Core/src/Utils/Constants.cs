using System.Collections.Generic;

namespace DalvoNo.Core.Utils
{
    /// <summary>
    ///     A static class containing all the application constants.
    /// </summary>
    public static class Constants
    {
        public static List<decimal> SHPs => _shp;

        public static List<decimal> TVA => _tva;

        /// <summary>
        /// Margin rates are multipliers, not percentages; 1.5 means cost times 1.5.
        /// </summary>
        private static readonly List<decimal> _shp = new List<decimal> { 0m, 1.5m, 2.5m };
        /// <summary>
        /// VAT rates are fractions, so 0.19 adds 19 percent.
        /// </summary>
        private static readonly List<decimal> _tva = new List<decimal> { 0m, 0.19m };
    }
}
