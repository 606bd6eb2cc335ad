/*
 * Code-behind of the received-exchanges journal control; the constructor only builds its
 * XAML-defined content.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Core;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public partial class EchangesRecusViewJournal : UserControl
{

    public EchangesRecusViewJournal()
    {
        InitializeComponent();
    }
}
