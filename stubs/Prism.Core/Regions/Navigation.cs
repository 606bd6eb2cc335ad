// Stand-in for Prism.Regions' navigation types (Prism.Core/Prism.Wpf packages, Prism 8 shapes), written from
// DalvoNo's callers: INavigationAware, NavigationContext, NavigationParameters, NavigationResult.
using Prism.Common;

namespace Prism.Regions
{
    /// <summary>A view or view model told about navigation; IsNavigationTarget says whether an existing
    /// instance is reused for a navigation request.</summary>
    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedTo(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationParameters : ParametersBase { }

    public class NavigationContext
    {
        public NavigationContext(IRegion? region, string source, NavigationParameters? parameters = null)
        {
            Region = region;
            Source = source;
            Parameters = parameters ?? new NavigationParameters();
        }

        /// <summary>The region navigated in.</summary>
        public IRegion? Region { get; }
        /// <summary>The name of the view asked for.</summary>
        public string Source { get; }
        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result) { Context = context; Result = result; }
        public NavigationResult(NavigationContext context, Exception error) { Context = context; Error = error; Result = false; }

        public NavigationContext Context { get; }
        public bool? Result { get; }
        public Exception? Error { get; }
    }
}
