/*
 * Shows a product-specific field only for the matching kind of product, looking the product up by
 * its Guid.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.UI;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters
{
    public class ProduitTypeToVisibilityConverter : IValueConverter
    {
        public Repository<Models.ProduitSet, Guid> ProduitsRepository { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Guid id && parameter is string type)
            {
                // Parameter "SHP" gives Visible for an SPMedicament and "TVA" for a
                // ParapharmacieSet. Each check queries ProduitsRepository, which must be set
                // before such a call.
                if (type == "SHP" && ProduitsRepository.GetFirstOrDefault(x => x.Id == id) is Models.SPMedicament) return System.Windows.Visibility.Visible;
                if (type == "TVA" && ProduitsRepository.GetFirstOrDefault(x => x.Id == id) is Models.ParapharmacieSet) return System.Windows.Visibility.Visible;
            }
            // Anything else, including a non-Guid value or an unknown parameter, gives Hidden,
            // which keeps the element's layout space.
            return System.Windows.Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
