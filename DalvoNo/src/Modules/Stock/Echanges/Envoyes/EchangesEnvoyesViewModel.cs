/*
 * Edit screen for a sent exchange, built on the shared sortie editor with bonus entry on and
 * interaction checks off. Validation is refused until a partner pharmacy is chosen. Whenever line
 * totals change, the bonus part of each line is summed into TotalRemise, unless a global discount
 * is set, and TotalNet is then recomputed as TotalSortie minus TotalRemise.
 */
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Models;
using DalvoNo.Core.DataAccess;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

public class EchangesEnvoyesViewModel : SortieEntityViewModel<SortieEchangeEnvoyeSet, LigneSortieSet>
{
    private IEnumerable<ForeignKeyEntity>? pharmacies;

    public IEnumerable<ForeignKeyEntity>? Pharmacies
    {
        get => _pharmaciePartenaireRepository?.Pharmacies;
        set => SetProperty(ref pharmacies, value);
    }

    private readonly PharmaciesPartenairesRepository _pharmaciePartenaireRepository;

    public DelegateCommand FactureEchangeCommand { get; }

    public EchangesEnvoyesViewModel(
        Repository<SortieEchangeEnvoyeSet> repository,
        LigneSortieViewModel<LigneSortieSet> ligneSortieViewModel,
        Repository<LigneSortieSet> ligneSortieRepository,
        PharmaciesPartenairesRepository pharmaciesPartenairesRepository,
        IForeignKeyCacheService foreignKeyCacheService)
        : base(repository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService)
    {
        _pharmaciePartenaireRepository = pharmaciesPartenairesRepository;

        // Opens the exchange invoice for the current entity, and passes 0 when no entity is
        // loaded.
        FactureEchangeCommand = new DelegateCommand(() => FactureEchange.Ouvrir(Entity?.Id ?? 0));

        // Turns on bonus entry for lines; their TypeBonus and ValeurBonus feed TotalRemise through
        // RemiseBonusLigne.
        LigneSortieViewModel.HasBonus = true;
        LigneSortieViewModel.VerifierInteractions = false;
        LigneSortieViewModel.RemoveAllCommand.WithConfirmation = true;
        LigneSortieViewModel.RemoveAllCommand.ConfirmationMsg = "Voulez-vous supprimer tous les lots ?";
        LigneSortieViewModel.RemoveLigneSortieCommand.WithConfirmation = true;
        LigneSortieViewModel.RemoveLigneSortieCommand.ConfirmationMsg = "Voulez-vous supprimer ce lot ?";
    }

    protected override async Task ValiderIPKableAction(string[]? unchangedProps = null)
    {
        // An id of zero or less means no partner is selected, and then base validation is skipped
        // completely. A null entity still goes on to base validation.
        if (Entity != null && Entity.PharmaciePartenaireSetId <= 0)
        {
            ShowValidationWarning("Veuillez sélectionner une pharmacie partenaire avant de valider l'échange.");
            return;
        }

        await base.ValiderIPKableAction(unchangedProps);
    }

    protected override void TotalsUpdateRequestedHandler(object? sender, EventArgs e)
    {
        // The base handler runs first, and TotalNet below is derived from the TotalSortie it
        // leaves.
        base.TotalsUpdateRequestedHandler(sender, e);

        if (Entity != null)
        {
            // With a global discount, TotalRemise keeps its entered value and only TotalNet is
            // recomputed.
            if (!Entity.IsRemiseGloable)
            {
                Entity.TotalRemise = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieSet>()
                    .Sum(RemiseBonusLigne);
            }
            Entity.TotalNet = Entity.TotalSortie - Entity.TotalRemise;
        }
    }

    /// <summary>
    /// Part « bonus » d'une ligne d'échange, comptée comme remise (arrondie à deux décimales).
    /// </summary>
    private static decimal RemiseBonusLigne(LigneSortieSet l)
    {
        // For example, ValeurBonus 0.1 with TotalVente 220 gives 22 for Ristourne but 20 for
        // UG_Pourcent, which is the free share inside the total. UG_Qte with ValeurBonus 2 and
        // PrixVente 15.5 gives 31, and any other type gives 0.
        var v = l.TypeBonus switch
        {
            TypeBonus.Ristourne => l.ValeurBonus * l.TotalVente,                  // %
            TypeBonus.UG_Pourcent => l.ValeurBonus * l.TotalVente / (1 + l.ValeurBonus),
            TypeBonus.UG_Qte => l.ValeurBonus * l.PrixVente,                      // qté
            _ => 0m,
        };
        // Each line is rounded before the sum, so TotalRemise is a sum of amounts already rounded
        // to two decimals.
        return Math.Round(v, 2);
    }
}
