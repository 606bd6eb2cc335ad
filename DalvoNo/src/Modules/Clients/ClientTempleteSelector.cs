/*
 * WPF template selector: a ClientSet with HasInsurance gets ClientAssureTemplate, and any other
 * item gets a new empty template.
 */
using DalvoNo.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Clients
{
    public class ClientTempleteSelector : DataTemplateSelector
    {
        public DataTemplate ClientAssureTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ClientSet client && client.HasInsurance)
                return ClientAssureTemplate;
            // An empty template shows nothing, rather than the default text display WPF uses when
            // a selector returns null.
            return new DataTemplate();
        }
    }
}
