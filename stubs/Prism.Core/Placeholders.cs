// Stand-ins for namespaces DalvoNo imports but uses nothing from: Prism.Navigation and Prism.Navigation.Regions
// (Prism 9 names). Each holds one unused marker type, so the namespace exists and no name becomes ambiguous
// with Prism.Regions. (Prism.Common holds ParametersBase; Prism.Unity holds UnityContainerExtension.)
namespace Prism.Navigation { public static class PrismNavigationNamespace { } }
namespace Prism.Navigation.Regions { public static class PrismNavigationRegionsNamespace { } }
