using Prism.Mvvm;

namespace DalvoNo.Modules.Sorties.Instances.Solde;

/// <summary>
/// Item de la boîte de dialogue de solde d'une sortie de
/// type instance. <see cref="QteASolder"/> exprime la quantité que
/// l'opérateur veut solder pour cette ligne.
/// </summary>
public class LigneSoldeItem : BindableBase
{
	public int LigneId { get; init; }
	public string? Produit { get; init; }
	public string? Lot { get; init; }
	public string Unite { get; init; }
	public decimal QteMax { get; init; }       // QTE_RESTANTE
	public decimal PrixUnitaire { get; init; }
	/// <summary>
	/// Callback déclenché à chaque mutation de sélection ou de quantité
	/// de l'item.
	/// </summary>
	public Action? Changed { get; init; }

	/// <summary>Vrai si la ligne fait partie du solde.</summary>
	private bool selectionne = true;
	/// <summary>
	/// Starts selected, yet QteASolder starts at 0 until it is set.
	/// </summary>
	public bool Selectionne
	{
		get => selectionne;
		set
		{
			// Returning on no change avoids resetting the quantity and calling Changed twice.
			if (!SetProperty(ref selectionne, value)) return;
			// Sélection → quantité maximale, désélection → 0.
			QteASolder = value ? QteMax : 0m;
			Changed?.Invoke();
		}
	}

	private decimal qteASolder;
	/// <summary>
	/// Values are clamped into [0, QteMax]; with QteMax 5, entering 8 stores 5 and entering -2
	/// stores 0.
	/// </summary>
	public decimal QteASolder
	{
		get => qteASolder;
		set
		{
			decimal clamp = Math.Clamp(value, 0m, QteMax);
			if (!SetProperty(ref qteASolder, clamp))
				return;

			// Coche automatiquement la ligne dès qu'une quantité positive est saisie.
			if (clamp > 0m && !selectionne)
				SetProperty(ref selectionne, true, nameof(Selectionne));
			Changed?.Invoke();
		}
	}
}
