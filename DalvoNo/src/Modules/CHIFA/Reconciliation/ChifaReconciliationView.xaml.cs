/*
 * Code-behind for the CNAS reconciliation tab, a TabItem that only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Reconciliation;

/// <summary>Onglet « Rapprochement CNAS » (ChifaReconciliationViewModel).</summary>
public partial class ChifaReconciliationView : TabItem
{
    public ChifaReconciliationView() => InitializeComponent();
}
