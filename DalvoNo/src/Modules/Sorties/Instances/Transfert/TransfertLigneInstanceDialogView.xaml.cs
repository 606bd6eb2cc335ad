/*
 * Code-behind for the line-transfer dialog view; its constructor only loads the XAML layout.
 */
namespace DalvoNo.Modules.Sorties.Instances.Transfert;

public partial class TransfertLigneInstanceDialogView
{
	public TransfertLigneInstanceDialogView()
	{
		InitializeComponent();
	}
}
