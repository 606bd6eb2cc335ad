/*
 * Wraps an observable collection in a WPF list view and, when a predicate is given, uses it to
 * decide which items the view shows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace DalvoNo.Modules.CHIFA.Importation;

public static class CollectionViewFactory
{
    public static ICollectionView Create<T>(ObservableCollection<T> source, Predicate<T>? filter = null)
    {
        var view = new ListCollectionView(source);
        if (filter != null)
        {
            // The view hands each item over as object, so it is cast back to T before the
            // predicate decides whether the item stays visible.
            view.Filter = o => filter((T)o);
        }
        return view;
    }
}
