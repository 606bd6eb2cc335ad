// Stand-in for Prism.Mvvm.ViewModelLocationProvider (Prism.Core package), written from DalvoNo's callers.
namespace Prism.Mvvm
{
    /// <summary>
    /// Finds the view model of a view (registered type, else the convention XxxView -> XxxViewModel in the
    /// same namespace and assembly) and creates it with the default factory (the container's, once set).
    /// </summary>
    public static class ViewModelLocationProvider
    {
        static Func<Type, object> _factory = Activator.CreateInstance!;
        static readonly Dictionary<string, Type> _registered = new();

        public static void SetDefaultViewModelFactory(Func<Type, object> factory) => _factory = factory;

        public static void Register(string viewTypeName, Type viewModelType) => _registered[viewTypeName] = viewModelType;

        public static Type? ViewModelTypeFor(Type viewType)
        {
            if (_registered.TryGetValue(viewType.ToString(), out var t)) return t;
            var name = viewType.FullName!;
            var vmName = name.EndsWith("View") ? name + "Model" : name + "ViewModel";
            return viewType.Assembly.GetType(vmName);
        }

        /// <summary>Creates the view model of <paramref name="view"/> and hands it to <paramref name="setDataContext"/>.</summary>
        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContext)
        {
            var vmType = ViewModelTypeFor(view.GetType());
            if (vmType is null) return;
            setDataContext(view, _factory(vmType));
        }
    }
}
