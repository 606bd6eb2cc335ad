/*
 * Code-behind for a journal tab whose constructor only loads the content declared in its XAML.
 */
using DalvoNo.Core.Base;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    public partial class JournalOperationsCaisseView : TabItem
    {
        public JournalOperationsCaisseView()
        {
            InitializeComponent();
        }
    }
}
