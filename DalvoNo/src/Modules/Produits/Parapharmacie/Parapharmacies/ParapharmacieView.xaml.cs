/*
 * Code-behind for the parapharmacie view; it only loads the XAML-defined component and holds no
 * logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Parapharmacie.Parapharmacies;

/// <summary>
/// Interaction logic for ParapharmacieView.xaml
/// </summary>
public partial class ParapharmacieView : UserControl
{
    public ParapharmacieView()
    {
        InitializeComponent();
    }
}
