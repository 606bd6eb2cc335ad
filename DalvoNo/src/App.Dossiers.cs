using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Instances;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

namespace DalvoNo;

/// <summary>Dossier d'une instance CHIFA : pièces importées, impression et envoi par courrier.</summary>
public partial class App
{
    /// <summary>Ajoute au dossier de l'instance les pages d'un ou plusieurs PDF.</summary>
    internal static Task ImporterPdfInstanceAsync(SortieInstanceJournalEntity? instance)
        => ImporterDansDossierAsync(instance, "PDF|*.pdf");

    /// <summary>Ajoute au dossier de l'instance des photos (ordonnance, pièces).</summary>
    internal static Task ImporterDonneesInstanceAsync(SortieInstanceJournalEntity? instance)
        => ImporterDansDossierAsync(instance, "Photos|*.jpg;*.jpeg;*.png;*.bmp");

    private static async Task ImporterDansDossierAsync(SortieInstanceJournalEntity? instance, string filtre)
    {
        if (instance is null) return;
        var choix = new OpenFileDialog { Filter = filtre, Multiselect = true };
        if (choix.ShowDialog() != true) return;
        var pages = await FichiersFacture.LireAsync(choix.FileNames);
        await new OrdonnancierPhotoRepository().SavePhotosAsync(instance.Id, pages.Select(p => (TypePhotoOrdonnancier.Ordonnance, p)));
    }

    /// <summary>Saisie d'instance ouverte dans un onglet, la dernière ouverte d'abord.</summary>
    private static InstancesViewModel? DossierCourant()
    {
        var regions = PrincipalViewModel.RegionManager?.Regions;
        if (regions is null || !regions.ContainsRegionWithName(RegionNames.TabRegion)) return null;
        return regions[RegionNames.TabRegion].Views.OfType<FrameworkElement>()
            .Select(v => v.DataContext).OfType<InstancesViewModel>().LastOrDefault(vm => vm.Entity?.Id > 0);
    }

    /// <summary>Imprime le ticket de l'instance ouverte en saisie.</summary>
    internal static Task ImprimerDossierCourantAsync()
    {
        DossierCourant()?.ImprimerTicketCommand.Execute();
        return Task.CompletedTask;
    }

    /// <summary>Ouvre la messagerie sur un courrier qui résume l'instance ouverte en saisie.</summary>
    internal static Task MaillerDossierCourantAsync()
    {
        var instance = DossierCourant()?.Entity;
        if (instance is null) return Task.CompletedTask;
        var sujet = Uri.EscapeDataString($"Instance n° {instance.Id}");
        var corps = Uri.EscapeDataString($"Instance du {instance.Date:dd/MM/yyyy} : total {instance.TotalSortie:N2} DA, part de l'assuré {instance.TotalTrAssure:N2} DA.");
        Process.Start(new ProcessStartInfo($"mailto:?subject={sujet}&body={corps}") { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
