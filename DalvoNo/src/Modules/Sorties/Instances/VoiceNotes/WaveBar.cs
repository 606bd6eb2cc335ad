using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

/// <summary>
/// One bar of a voice note waveform; only Joue raises change notifications, Hauteur and Fraction do
/// not.
/// </summary>
public class WaveBar : Prism.Mvvm.BindableBase
{
	/// <summary>Hauteur de la barre en pixels.</summary>
	public double Hauteur { get; set; }

	/// <summary>Fraction positive (0‥1) de progression lecture sur cette barre.</summary>
	public double Fraction { get; set; }

	private bool _joue;

	/// <summary>Vrai si la barre est déjà parcourue.</summary>
	public bool Joue
	{
		get => _joue;
		set => SetProperty(ref _joue, value);
	}
}

/// <summary>
/// Convertit une fraction <c>[0..1]</c> en hauteur en pixels entre
/// 3 px et le maximum (<c>3 + f × (max − 3) px</c>). Le <c>parameter</c> optionnel porte
/// la valeur max si elle est passée en chaîne (22 par défaut).
/// </summary>
public class WaveBarHeightConverter : IValueConverter
{
	private const double Min = 3;
	private const double Max = 22;

	/// <summary>
	/// With no parameter and f = 0.5, the result is 3 + 0.5 × 19 = 12.5 px; a non-numeric value
	/// gives 3 px.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// The parameter is parsed with the invariant culture so a XAML value such as "30.5" reads
		// the same on any machine.
		double max = parameter is string raw && double.TryParse(raw, NumberStyles.Any,
				CultureInfo.InvariantCulture, out double p)
			? p : Max;
		return value is double f ? Min + f * (max - Min) : Min;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
