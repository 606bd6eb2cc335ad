using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Pair d'automatisation de la grille : la grille dessine ses lignes sans éléments visuels, le pair
/// expose donc les lignes visibles (et leurs cellules) comme éléments sélectionnables, placés à
/// l'écran par la surface.
/// </summary>
internal sealed class SpDataGridAutomationPeer : FrameworkElementAutomationPeer, ISelectionProvider
{
    private readonly Dictionary<int, RowPeer> _rows = new();

    public SpDataGridAutomationPeer(SpDataGrid owner) : base(owner) { }

    private SpDataGrid Grid => (SpDataGrid)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.DataGrid;
    protected override string GetClassNameCore() => nameof(SpDataGrid);

    public override object GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Selection ? this : base.GetPattern(patternInterface);

    /// <summary>Seules les lignes dans le viewport ont un pair : une grille de dizaines de milliers de lignes n'en crée pas autant.</summary>
    protected override List<AutomationPeer> GetChildrenCore()
    {
        var children = new List<AutomationPeer>();
        for (int i = 0; i < Grid.RowCount; i++)
        {
            if (!Grid.IsRowVisible(i))
            {
                if (children.Count > 0) break;
                continue;
            }
            children.Add(Row(i));
        }
        return children;
    }

    private RowPeer Row(int index)
    {
        if (!_rows.TryGetValue(index, out var peer) || !ReferenceEquals(peer.Record, Grid.View[index]))
            _rows[index] = peer = new RowPeer(this, index, Grid.View[index]);
        return peer;
    }

    /// <summary>La vue a changé (tri, filtre, groupe, source) : les pairs de lignes sont reconstruits.</summary>
    internal void InvalidateStructure()
    {
        _rows.Clear();
        ResetChildrenCache();
        InvalidatePeer();
    }

    internal void RaiseSelectionChanged(object record)
    {
        int index = Grid.SelectedIndex;
        if (index < 0 || index >= Grid.RowCount || !IsListening()) return;
        Row(index).RaiseAutomationEvent(AutomationEvents.SelectionItemPatternOnElementSelected);
    }

    private static bool IsListening() => ListenerExists(AutomationEvents.SelectionItemPatternOnElementSelected);

    IRawElementProviderSimple[] ISelectionProvider.GetSelection()
    {
        int index = Grid.SelectedIndex;
        return index >= 0 && index < Grid.RowCount
            ? new[] { ProviderFromPeer(Row(index)) }
            : Array.Empty<IRawElementProviderSimple>();
    }

    bool ISelectionProvider.CanSelectMultiple => false;
    bool ISelectionProvider.IsSelectionRequired => false;

    /// <summary>Élément dessiné (ligne ou cellule) : tout ce que l'automatisation demande, lu sur la grille.</summary>
    private abstract class DrawnPeer : AutomationPeer
    {
        protected readonly SpDataGridAutomationPeer GridPeer;
        internal readonly int Index;
        internal readonly object Record;

        protected DrawnPeer(SpDataGridAutomationPeer gridPeer, int index, object record)
        {
            GridPeer = gridPeer;
            Index = index;
            Record = record;
        }

        protected SpDataGrid Grid => GridPeer.Grid;

        protected override string GetAcceleratorKeyCore() => string.Empty;
        protected override string GetAccessKeyCore() => string.Empty;
        protected override string GetAutomationIdCore() => string.Empty;
        protected override Point GetClickablePointCore()
        {
            var r = GetBoundingRectangleCore();
            return r.IsEmpty ? new Point(double.NaN, double.NaN) : new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        }
        protected override string GetHelpTextCore() => string.Empty;
        protected override string GetItemStatusCore() => string.Empty;
        protected override string GetItemTypeCore() => string.Empty;
        protected override AutomationPeer GetLabeledByCore() => null;
        protected override AutomationOrientation GetOrientationCore() => AutomationOrientation.None;
        protected override bool HasKeyboardFocusCore() => false;
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
        protected override bool IsEnabledCore() => Grid.IsEnabled;
        protected override bool IsKeyboardFocusableCore() => false;
        protected override bool IsOffscreenCore() => !Grid.IsRowVisible(Index);
        protected override bool IsPasswordCore() => false;
        protected override bool IsRequiredForFormCore() => false;
        protected override void SetFocusCore() => Grid.Focus();
        protected override AutomationPeer GetPeerFromPointCore(Point point) => this;
    }

    private sealed class RowPeer : DrawnPeer, ISelectionItemProvider
    {
        public RowPeer(SpDataGridAutomationPeer gridPeer, int index, object record) : base(gridPeer, index, record) { }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.DataItem;
        protected override string GetClassNameCore() => "SpDataGridRow";

        protected override string GetNameCore() => Record is GridGroupRow group
            ? group.Key
            : string.Join(" ; ", Grid.GetExportColumns().Select(c => Grid.GetCellText(c, Record)));

        protected override Rect GetBoundingRectangleCore()
            => Grid.TryGetRowScreenRect(Index, out var rect) ? rect : Rect.Empty;

        protected override List<AutomationPeer> GetChildrenCore() => Record is GridGroupRow
            ? null
            : Grid.GetExportColumns().Select(c => (AutomationPeer)new CellPeer(GridPeer, Index, Record, c)).ToList();

        public override object GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.SelectionItem ? this : null;

        bool ISelectionItemProvider.IsSelected => Grid.SelectedIndex == Index;
        IRawElementProviderSimple ISelectionItemProvider.SelectionContainer => ProviderFromPeer(GridPeer);
        void ISelectionItemProvider.Select() => Grid.SelectIndex(Index);
        void ISelectionItemProvider.AddToSelection() => Grid.SelectIndex(Index);
        void ISelectionItemProvider.RemoveFromSelection() { }
    }

    private sealed class CellPeer : DrawnPeer
    {
        private readonly GridColumn _column;

        public CellPeer(SpDataGridAutomationPeer gridPeer, int index, object record, GridColumn column)
            : base(gridPeer, index, record) => _column = column;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override string GetClassNameCore() => "SpDataGridCell";
        protected override string GetNameCore() => Grid.GetCellText(_column, Record);
        protected override string GetHelpTextCore() => GridExporter.Header(_column);
        protected override Rect GetBoundingRectangleCore()
            => Grid.TryGetCellScreenRect(Index, _column, out var rect) ? rect : Rect.Empty;
        protected override List<AutomationPeer> GetChildrenCore() => null;
        public override object GetPattern(PatternInterface patternInterface) => null;
    }
}
