using System.Collections.ObjectModel;

namespace DalvoNo.Modules.Produits.Blocages;

/// <summary>Collection observable remplie à la construction.</summary>
public class AsyncObservableCollection<T>(params T[] items) : ObservableCollection<T>(items);
