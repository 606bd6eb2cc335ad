using System.Windows;
using System.Windows.Input;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Produits.Trace;

public partial class TraceWindow : Window
{
	private readonly TraceViewModel _vm;

	public TraceWindow(TraceViewModel viewModel)
	{
		InitializeComponent();
		_vm = viewModel;
		DataContext = viewModel;
		UiScale.AttachConsumer(this);
		// La fenêtre s'étire au quasi-plein écran plutôt que dans un bloc centré étriqué —
		// 94 % pour une marge discrète.
		var travail = SystemParameters.WorkArea;
		if (travail.Width > 0 && travail.Height > 0)
		{
			// On a 2000-pixel-wide work area this gives 1880, but never less than MinWidth; Min
			// with the full width keeps the 94 % cap if the factor is ever raised.
			Width = Math.Max(MinWidth, Math.Min(travail.Width, travail.Width * 0.94));
			Height = Math.Max(MinHeight, Math.Min(travail.Height, travail.Height * 0.94));
		}

		// Cost columns are removed from the grid, not hidden, so users without VoitCouts cannot
		// show them again by toggling column visibility.
		if (!viewModel.VoitCouts)
		{
			foreach (var col in GrilleFournisseurs.Columns.Where(c =>
				c.MappingName is "DernierCout" or "CoutMin" or "CoutMax").ToList())
				GrilleFournisseurs.Columns.Remove(col);
		}

		// Les raccourcis passent aussi DANS les zones de saisie (PreviewKeyDown).
		// Échap ferme d'abord la liste des résultats, puis la fenêtre.
		PreviewKeyDown += OnTouche;
		KeyDown += (_, e) =>
		{
			// This handler runs after OnTouche and the focused control, so an Escape already
			// handled there (for example by an open dropdown) does not close the window.
			if (e.Key == Key.Escape && !e.Handled)
			{
				// First Escape only closes the results list; a second one closes the window.
				if (_vm.RechercheOuverte)
					_vm.RechercheOuverte = false;
				else
					Close();
				e.Handled = true;
			}
		};
	}

	/// <summary>
	/// Tous les raccourcis de la fenêtre travaillent aussi DANS les zones de saisie :
	/// - F5 = Actualiser ;
	/// - Alt + Flèche gauche = Retour ;
	/// - Ctrl + F = la zone de recherche, où qu'on soit ;
	/// - touche Bas dans la recherche = premier résultat.
	/// </summary>
	private void OnTouche(object sender, KeyEventArgs e)
	{
		// Modifiers are compared with ==, so Ctrl+Shift+F or Alt+Ctrl+Left do not fire these
		// shortcuts.
		var mods = Keyboard.Modifiers;
		if (e.Key == Key.F5)
		{
			if (_vm.ActualiserCommand.CanExecute()) _vm.ActualiserCommand.Execute();
			e.Handled = true;
		}
		else if (e.SystemKey == Key.Left && mods == ModifierKeys.Alt)
		{
			if (_vm.RetourCommand.CanExecute()) _vm.RetourCommand.Execute();
			e.Handled = true;
		}
		else if (e.Key == Key.F && mods == ModifierKeys.Control)
		{
			FocusRecherche();
			e.Handled = true;
		}
		else if (e.Key == Key.Down && Recherche.IsKeyboardFocusWithin
		         && _vm.RechercheOuverte && ListeResultats.Items.Count > 0)
		{
			ListeResultats.SelectedIndex = 0;
			(ListeResultats.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
			e.Handled = true;
		}
	}

	/// <summary>Ctrl+F : la zone de recherche prend le focus, texte sélectionné.</summary>
	public void FocusRecherche() =>
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
		{
			Recherche.Focus();
			Recherche.SelectAll();
		});

	private void OnResultatClique(object sender, MouseButtonEventArgs e) => ChoisirResultat();

	private void OnResultatTouche(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter) return;
		ChoisirResultat();
		e.Handled = true;
	}

	private void ChoisirResultat()
	{
		// Does nothing without a selected result or when the command refuses it.
		if (ListeResultats.SelectedItem is ResultatRechercheTrace r
		    && _vm.ChoisirResultatCommand.CanExecute(r))
			_vm.ChoisirResultatCommand.Execute(r);
	}
}
