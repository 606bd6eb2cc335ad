using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Selects the data template of an inventory depending on whether it carries
/// a closing date.
/// </summary>
public class DateClotureToInventaireDataTemplateConverter : IValueConverter
{
    public DataTemplate InventaireOuvertDataTemplate { get; set; } = null!;

    public DataTemplate InventaireClotureDataTemplate { get; set; } = null!;

    /// <summary>
    /// Any value that is not a DateTime, including null, selects the open template.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is DateTime
               ? InventaireClotureDataTemplate
               : InventaireOuvertDataTemplate;

    /// <summary>
    /// One-way conversion only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
