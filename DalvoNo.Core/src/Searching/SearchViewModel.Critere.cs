using System.Linq.Expressions;

namespace DalvoNo.Core.Searching
{
    public partial class SearchViewModel<TModel>
    {
        /// <summary>
        /// Recherche d'une seule ligne (sa commande « rechercher ») : le critère seul, toujours ET
        /// le prédicat injecté, publié puis chargé comme la recherche sur tous les critères.
        /// Un critère qui ne se traduit pas laisse son message d'erreur et ne publie rien.
        /// </summary>
        private async Task OnSelectedPropertyChanged(SearchCriterion<TModel> criterion)
        {
            Expression<Func<TModel, bool>>? expression = BuildExpression(criterion);
            if (expression == null)
            {
                return;
            }

            GeneratedLinqPredicate = BuildOptionalyAndedPredicate(expression);
            LinqPredicateGenerated?.Invoke(this, EventArgs.Empty);
            try
            {
                await LoadSearchResults(GeneratedLinqPredicate);
            }
            catch (Exception ex)
            {
                ShowSearchFailed(ex);
            }
        }
    }
}
