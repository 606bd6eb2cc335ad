// Stand-in for Prism.Mvvm.ViewModelLocator (Prism.Wpf package): the AutoWireViewModel attached property.
using System.ComponentModel;
using System.Windows;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);
        public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

        /// <summary>On true, gives the view its view model (XxxView -> XxxViewModel) from the view model factory.</summary>
        static void OnAutoWireChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d) || e.NewValue is not true) return;
            ViewModelLocationProvider.AutoWireViewModelChanged(d, SetDataContext);
        }

        internal static void SetDataContext(object view, object viewModel)
        {
            if (view is FrameworkElement fe) fe.DataContext = viewModel;
        }
    }
}
