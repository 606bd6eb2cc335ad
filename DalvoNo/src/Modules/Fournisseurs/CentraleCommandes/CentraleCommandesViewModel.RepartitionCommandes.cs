/*
 * Deletes a wholesaler promotion and recomputes the affected order lines, and exposes the commands
 * and state used to split the order between suppliers.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    private async Task SupprimerPromoAsync(PromotionGrossisteSet offre)
    {
        // A null offer is ignored, so nothing is deleted or recomputed.
        if (offre == null) return;

        await _repository.SupprimerPromotionAsync(offre.Id);

        // Invalider le cache
        _promosCache.Remove(offre.FournisseurId);

        // Every line for the promoted product is affected, whichever supplier it targets; ToList
        // fixes that set before the awaited calls.
        var lignesConcernees = Lignes.Where(x => x.ProduitId == offre.ProduitId).ToList();
        foreach (var l in lignesConcernees)
            l.BonusRepris = true;

        await AppliquerConditionsFournisseurAsync(lignesConcernees);
        // Offers are reloaded for the selected line only.
        await ChargerOffresProduitAsync(SelectedLigne);
    }

    public DelegateCommand RepartirAuMoinsCherCommand { get; }
    public DelegateCommand ToutChezLeGrossisteCommand { get; }
    public DelegateCommand<ComparatifFournisseurEntry> CommanderChezCommand { get; }

    public string RepartitionInfo
    {
        get => _repartitionInfo;
        private set => SetProperty(ref _repartitionInfo, value);
    }

    /// <summary>
    /// True once any manually targeted line has a positive quantity; manual lines with zero
    /// quantity do not count.
    /// </summary>
    public bool EstReparti => Lignes.Any(l => l.CibleManuelle && l.QteCommandee > 0);
}
