/*
 * Turns a client account movement into a badge (colour variant, the movement's own label, an icon)
 * for a WPF binding. The purchase flag overrides the motive, and the conversion only runs one way.
 */
using System.Globalization;
using System.Windows.Data;

using DalvoNo.Models;
using DalvoNo.Ressources.Controls;

namespace DalvoNo.Modules.Clients.Converters;

/// <summary>
/// Mappe un <see cref="ClientMouvementEntity"/> sur un <see cref="BadgeModel"/> :
/// libellé + style selon le motif, pour le journal/historique du compte client.
/// </summary>
public class MouvementToBadgeConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Null or any other type yields null, so no badge is shown.
		if (value is not ClientMouvementEntity m)
			return null;

		// Checked before the switch, so a client purchase is always blue with a cart, whatever its
		// Motif.
		if (m.IsAchatClient)
			return new BadgeModel(BadgeVariant.Blue, m.Libelle, "🛒");

		// Only colour and icon vary by motive; Libelle is always the text. Unlisted motives fall
		// back to gray with a receipt.
		return m.Motif switch
		{
			MotifOperationCaisse.VenteLibre              => new BadgeModel(BadgeVariant.Red,    m.Libelle, "💊"),
			MotifOperationCaisse.VenteChifa              => new BadgeModel(BadgeVariant.Red,    m.Libelle, "💳"),
			MotifOperationCaisse.VersementClient
			  or MotifOperationCaisse.VersementSurCreditClient
			                                             => new BadgeModel(BadgeVariant.Green,  m.Libelle, "💵"),
			MotifOperationCaisse.SolderCreditClient      => new BadgeModel(BadgeVariant.Green,  m.Libelle, "✅"),
			MotifOperationCaisse.SolderCreditCarte       => new BadgeModel(BadgeVariant.Green,  m.Libelle, "💳"),
			MotifOperationCaisse.RetourClient            => new BadgeModel(BadgeVariant.Orange, m.Libelle, "🔙"),
			MotifOperationCaisse.AvanceClientSurCommande => new BadgeModel(BadgeVariant.Yellow, m.Libelle, "📦"),
			MotifOperationCaisse.RetraitCaisse           => new BadgeModel(BadgeVariant.Gray,   m.Libelle, "🔻"),
			MotifOperationCaisse.AlimentationCaisse      => new BadgeModel(BadgeVariant.Gray,   m.Libelle, "🔺"),
			MotifOperationCaisse.ServicePharmacie        => new BadgeModel(BadgeVariant.Gray,   m.Libelle, "🛠"),
			MotifOperationCaisse.AjustementSolde         => new BadgeModel(BadgeVariant.Yellow, m.Libelle, "⚖"),
			_                                            => new BadgeModel(BadgeVariant.Gray,   m.Libelle, "🧾"),
		};
	}

	/// <summary>
	/// Binding.DoNothing leaves the source property untouched, so nothing is written back.
	/// </summary>
	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		Binding.DoNothing;
}
