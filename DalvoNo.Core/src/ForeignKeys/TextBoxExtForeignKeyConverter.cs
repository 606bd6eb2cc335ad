/*
 * One-way WPF binding converter: an int zero shows as empty text, anything else as null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Core.ForeignKeys
{
	public class TextBoxExtForeignKeyConverter : IValueConverter
	{
		public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Example: 0 yields an empty string, while 7, "7" or null each yield null.
			if (!(value is int) || (int)value != 0)
			{
				return null;
			}
			return string.Empty;
		}

		public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
