// Stand-in for GongSolutions.Wpf.DragDrop (gong-wpf-dragdrop package), written from DalvoNo's callers:
// IDropTarget, IDropInfo, IDragInfo, DropTargetAdorners, and the DragDrop attached properties
// (IsDragSource, IsDropTarget, DropHandler) that make an ItemsControl a drag source or drop target.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using SW = System.Windows;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
[assembly: XmlnsPrefix("urn:gong-wpf-dragdrop", "dd")]

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Decides whether a drop is accepted (DragOver sets Effects) and performs it (Drop).</summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDragInfo
    {
        object? SourceItem { get; }
        IEnumerable? SourceCollection { get; }
        UIElement VisualSource { get; }
    }

    public interface IDropInfo
    {
        /// <summary>The dragged item.</summary>
        object? Data { get; }
        /// <summary>Set when the drag started in an IsDragSource control.</summary>
        IDragInfo? DragInfo { get; }
        IEnumerable? TargetCollection { get; }
        object? TargetItem { get; }
        /// <summary>Where the item would go in the target collection.</summary>
        int InsertIndex { get; }
        UIElement VisualTarget { get; }
        /// <summary>The adorner type shown over the target (a DropTargetAdorners member), or null.</summary>
        Type? DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
    }

    public static class DropTargetAdorners
    {
        public static Type Highlight => typeof(DropTargetHighlightAdorner);
        public static Type Insert => typeof(DropTargetInsertionAdorner);
    }

    sealed class DragInfo(object? item, IEnumerable? collection, UIElement source) : IDragInfo
    {
        public object? SourceItem => item;
        public IEnumerable? SourceCollection => collection;
        public UIElement VisualSource => source;
    }

    sealed class DropInfo : IDropInfo
    {
        public DropInfo(ItemsControl target, SW.DragEventArgs e)
        {
            VisualTarget = target;
            DragInfo = e.Data.GetData(typeof(DragInfo)) as IDragInfo;
            Data = DragInfo is not null ? DragInfo.SourceItem : e.Data.GetData(e.Data.GetFormats().FirstOrDefault() ?? "");
            TargetCollection = target.ItemsSource ?? target.Items;
            InsertIndex = target.Items.Count;
            if (target.ContainerFromElement((DependencyObject)e.OriginalSource) is FrameworkElement container)
            {
                TargetItem = target.ItemContainerGenerator.ItemFromContainer(container);
                TargetContainer = container;
                var index = target.ItemContainerGenerator.IndexFromContainer(container);
                InsertIndex = e.GetPosition(container).Y > container.ActualHeight / 2 ? index + 1 : index;
            }
        }

        public object? Data { get; }
        public IDragInfo? DragInfo { get; }
        public IEnumerable? TargetCollection { get; }
        public object? TargetItem { get; }
        internal FrameworkElement? TargetContainer { get; }
        public int InsertIndex { get; }
        public UIElement VisualTarget { get; }
        public Type? DropTargetAdorner { get; set; }
        public DragDropEffects Effects { get; set; } = DragDropEffects.None;
    }

    /// <summary>Outlines the target list.</summary>
    sealed class DropTargetHighlightAdorner(UIElement target) : Adorner(target)
    {
        protected override void OnRender(DrawingContext dc)
            => dc.DrawRectangle(null, new Pen(SystemColors.HighlightBrush, 2), new Rect(AdornedElement.RenderSize));
    }

    /// <summary>Draws a line where the item would be inserted.</summary>
    sealed class DropTargetInsertionAdorner(UIElement target) : Adorner(target)
    {
        public double Y { get; set; }

        protected override void OnRender(DrawingContext dc)
            => dc.DrawLine(new Pen(SystemColors.HighlightBrush, 2), new Point(0, Y), new Point(AdornedElement.RenderSize.Width, Y));
    }

    /// <summary>The attached properties: IsDragSource, IsDropTarget, DropHandler (default: the DataContext when it is an IDropTarget).</summary>
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null));

        public static bool GetIsDragSource(DependencyObject d) => (bool)d.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(DependencyObject d, bool value) => d.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(DependencyObject d) => (bool)d.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(DependencyObject d, bool value) => d.SetValue(IsDropTargetProperty, value);
        public static IDropTarget? GetDropHandler(DependencyObject d) => (IDropTarget?)d.GetValue(DropHandlerProperty);
        public static void SetDropHandler(DependencyObject d, IDropTarget? value) => d.SetValue(DropHandlerProperty, value);

        static Point? _dragStart;
        static Adorner? _adorner;

        static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ItemsControl list) return;
            if ((bool)e.NewValue) { list.PreviewMouseLeftButtonDown += MouseDown; list.PreviewMouseMove += MouseMove; }
            else { list.PreviewMouseLeftButtonDown -= MouseDown; list.PreviewMouseMove -= MouseMove; }
        }

        static void MouseDown(object sender, SW.Input.MouseButtonEventArgs e) => _dragStart = e.GetPosition((IInputElement)sender);

        /// <summary>Starts a drag of the item under the mouse once it has moved past the system drag distance.</summary>
        static void MouseMove(object sender, SW.Input.MouseEventArgs e)
        {
            var list = (ItemsControl)sender;
            if (_dragStart is not Point start || e.LeftButton != SW.Input.MouseButtonState.Pressed) return;
            var delta = e.GetPosition(list) - start;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragStart = null;
            if (list.ContainerFromElement((DependencyObject)e.OriginalSource) is not DependencyObject container) return;
            var info = new DragInfo(list.ItemContainerGenerator.ItemFromContainer(container), list.ItemsSource ?? list.Items, list);
            SW.DragDrop.DoDragDrop(list, new DataObject(typeof(DragInfo), info), DragDropEffects.Move | DragDropEffects.Copy);
        }

        static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ItemsControl list) return;
            var on = (bool)e.NewValue;
            list.AllowDrop = on;
            if (on) { list.PreviewDragOver += DragOver; list.PreviewDragLeave += DragLeave; list.PreviewDrop += Drop; }
            else { list.PreviewDragOver -= DragOver; list.PreviewDragLeave -= DragLeave; list.PreviewDrop -= Drop; }
        }

        static IDropTarget? Handler(ItemsControl list) => GetDropHandler(list) ?? list.DataContext as IDropTarget;

        static void DragOver(object sender, SW.DragEventArgs e)
        {
            var list = (ItemsControl)sender;
            var info = new DropInfo(list, e);
            Handler(list)?.DragOver(info);
            e.Effects = info.Effects;
            e.Handled = true;
            ShowAdorner(list, info);
        }

        static void DragLeave(object sender, SW.DragEventArgs e) => ShowAdorner((ItemsControl)sender, null);

        static void Drop(object sender, SW.DragEventArgs e)
        {
            var list = (ItemsControl)sender;
            ShowAdorner(list, null);
            var info = new DropInfo(list, e);
            var handler = Handler(list);
            handler?.DragOver(info);
            if (info.Effects != DragDropEffects.None) handler!.Drop(info);
            e.Effects = info.Effects;
            e.Handled = true;
        }

        static void ShowAdorner(ItemsControl list, DropInfo? info)
        {
            var layer = AdornerLayer.GetAdornerLayer(list);
            if (_adorner is not null) { AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner); _adorner = null; }
            if (layer is null || info is null || info.Effects == DragDropEffects.None || info.DropTargetAdorner is null) return;
            if (info.DropTargetAdorner == DropTargetAdorners.Insert)
            {
                var y = info.TargetContainer is null ? list.ActualHeight
                    : info.TargetContainer.TranslatePoint(new Point(0, info.InsertIndex > list.ItemContainerGenerator.IndexFromContainer(info.TargetContainer) ? info.TargetContainer.ActualHeight : 0), list).Y;
                _adorner = new DropTargetInsertionAdorner(list) { Y = y, IsHitTestVisible = false };
            }
            else _adorner = new DropTargetHighlightAdorner(list) { IsHitTestVisible = false };
            layer.Add(_adorner);
        }
    }
}

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    /// <summary>Marks the namespace, which DalvoNo imports without using anything from it.</summary>
    public static class GongUtilitiesNamespace { }
}
