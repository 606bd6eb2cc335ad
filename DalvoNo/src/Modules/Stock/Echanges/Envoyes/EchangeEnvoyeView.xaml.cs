/*
 * Code-behind of the sent-exchange tab item; it only initializes its XAML-defined components.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Core;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

public partial class EchangeEnvoyeView : TabItem
{
    public EchangeEnvoyeView()
    {
        InitializeComponent();
    }
}
