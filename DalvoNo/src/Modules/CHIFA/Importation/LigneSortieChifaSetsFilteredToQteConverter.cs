/*
 * Adds up Qte over the same sets the filtered-view converter keeps: CodeCNAS equal to the line's
 * NumEnr, and PrixVente equal to its Ppa. The total is returned boxed as a double. When the inputs
 * are unusable or nothing matches, the result is zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.CHIFA.Importation
{
  public class LigneSortieChifaSetsFilteredToQteConverter : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      if (values != null && values.Any())
      {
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
            // OfType skips items that are not LigneSortieChifaSet. Two matching sets with Qte 2
            // and 3 give 5.0. When no set matches, Sum gives 0, and the cast turns it into a
            // double.
            double qte = (double)ligneSortieChifaByNumEnrSets.OfType<LigneSortieChifaSet>()
            .Where(ligneSortieChifaSet =>
              !string.IsNullOrEmpty(ligneSortieChifaSet.CodeCNAS) &&
              !string.IsNullOrEmpty(ImportationCourant.NumEnr) &&
              ligneSortieChifaSet.CodeCNAS == ImportationCourant.NumEnr &&
              ligneSortieChifaSet.PrixVente == ImportationCourant.Ppa)
            .Sum(l => l.Qte);
            return qte;
          }
        }
      }
      // This returns the same boxed type as the success path, so the target always gets a double.
      return 0d; // afficher 'zéro' au lieu de 'non renseigné'
    }

    /// <summary>
    /// Throws, so the binding has to stay one-way.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
