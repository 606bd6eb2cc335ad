/*
 * Chooses the WPF data template for each LigneStockDto row from its EntreeType string, which maps
 * the four entry kinds to the templates assigned as properties. The map is built once, on the
 * first SelectTemplate call, from the property values at that moment. Any other item, or a key
 * outside the four, gets a new empty DataTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Produits.Lots;
public class SpecificEntreeTypeTemplateSelector : DataTemplateSelector
{
    private Dictionary<string, DataTemplate>? _templateMap;

    public DataTemplate? EntreeRegularisationTemplate { get; set; }
    public DataTemplate? EntreeAchatClientTemplate { get; set; }
    public DataTemplate? EntreeEchangeRecuTemplate { get; set; }
    public DataTemplate? EntreeFournisseurTemplate { get; set; }

    private void InitializeTemplateMap()
    {
        // Templates assigned after the first selection are never seen, because the map is not
        // rebuilt.
        if (_templateMap == null)
        {
            _templateMap = new Dictionary<string, DataTemplate?>
            {
              { "Fournisseur", EntreeFournisseurTemplate },
              { "Regularisation", EntreeRegularisationTemplate },
              { "Echange Recu", EntreeEchangeRecuTemplate },
              { "Achat Client", EntreeAchatClientTemplate }
            };
        }
    }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        InitializeTemplateMap();

        if (item is LigneStockDto ligne)
        {
            string? key = ligne.EntreeType;

            if (_templateMap!.TryGetValue(key, out var template))
            {
                return template;
            }
        }

        // Default: Return an empty DataTemplate (not null!)
        return new DataTemplate();
    }
}
