/*
 * Multi-value converter that turns seven position characters, one per column, into the column
 * names sorted by those characters. Converting back is not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.Converters;

/// <summary>
/// Trie les 7 noms de colonnes selon leur caractère de position respectif.
/// </summary>
public class OrdreColumnsConverter : System.Windows.Data.IMultiValueConverter
{
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
	{
		// Anything other than exactly seven char values yields an empty list rather than an
		// exception.
		if (values == null || values.Length != 7 || values.Any(v => v is not char))
			return new List<string>();

		var allPositions = new List<(char Position, string Name)>
		{
			(Position: (char)values[0], Name: "Qté"),
			(Position: (char)values[1], Name: "SHP/TVA"),
			(Position: (char)values[2], Name: "Lot"),
			(Position: (char)values[3], Name: "PPA"),
			(Position: (char)values[4], Name: "Exp"),
			(Position: (char)values[5], Name: "Prix HT"),
			(Position: (char)values[6], Name: "UG")
		};

		// The stable sort compares chars by code. With 'C', 'A', 'B' for Qté, SHP/TVA and Lot and
		// 'Z' for the rest, the result starts SHP/TVA, Lot, Qté, and equal characters keep
		// declaration order.
		var sorted = allPositions.OrderBy(c => c.Position);
		return sorted.Select(c => c.Name).ToList();
	}

	public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
