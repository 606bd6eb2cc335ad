/*
 * Builds a filtered view for a WPF multi-binding. values[0] is the current import line and
 * values[1] the collection of sets. The result keeps only the LigneSortieChifaSet items whose
 * CodeCNAS equals the line's NumEnr and whose PrixVente equals its Ppa. When either input is
 * missing or of the wrong type, it returns null.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.CHIFA.Importation
{
  public class LigneSortieChifaSetsFilteredConverter : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      if (values != null && values.Any())
      {
        // This is an exact type test: a collection typed as
        // ObservableCollection<LigneSortieChifaSet> fails it, because generic classes are
        // invariant.
        if
        (
          values[1] is ObservableCollection<IPKable<int>> ligneSortieChifaByNumEnrSets &&
          ligneSortieChifaByNumEnrSets.Any() // ignorer si vide sinon, execptions arbitraires et incohérence de données
        )
        {
          object ligneSortieChifaImportation = values[0];
          if
          (
            ligneSortieChifaImportation is LigneSortieChifaImportation
          )
          {
            // On filtre
            LigneSortieChifaImportation ImportationCourant = ligneSortieChifaImportation as LigneSortieChifaImportation;
            // Both codes must be non-empty, so two blank codes never match. For example, a line
            // with NumEnr "X" and Ppa 120 keeps a set with CodeCNAS "X" and PrixVente 120, but
            // drops one priced 119.
            var view = CollectionViewFactory.Create
              (
                ligneSortieChifaByNumEnrSets,
                o =>
                  o is DalvoNo.Models.LigneSortieChifaSet set &&
                  !string.IsNullOrEmpty(set.CodeCNAS) &&
                  !string.IsNullOrEmpty(ImportationCourant.NumEnr) &&
                  set.CodeCNAS == ImportationCourant.NumEnr &&
                  set.PrixVente == ImportationCourant.Ppa
              );
            // Vue rafraîchie pour effectuer la requête
            view.Refresh();
            return view;
          }
        }
      }
      return null;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      // Throws, so the binding has to stay one-way.
      throw new NotImplementedException();
    }
  }
}
