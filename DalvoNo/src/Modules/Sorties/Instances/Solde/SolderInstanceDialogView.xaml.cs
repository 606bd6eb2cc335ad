namespace DalvoNo.Modules.Sorties.Instances.Solde;

/// <summary>
/// Vue de la boîte de dialogue de solde d'une sortie de type instance.
/// </summary>
public partial class SolderInstanceDialogView
{
	/// <summary>
	/// Bound to the solde dialog view model by the dialog service.
	/// </summary>
	public SolderInstanceDialogView()
	{
		InitializeComponent();
	}
}
