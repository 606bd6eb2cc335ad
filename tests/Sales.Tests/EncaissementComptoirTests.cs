/*
 * Drives the two payment dialogs of the counter sale directly through their view models. Each one
 * is opened with a "total" dialog parameter, as Prism passes it, and the test checks the amounts
 * each dialog derives and when its Validate command may run.
 */
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using Prism.Services.Dialogs;

namespace Sales.Tests;

/// <summary>The till dialogs of the counter sale (change to give back, card payment).</summary>
public class EncaissementComptoirTests
{
    [Fact]
    public void La_monnaie_se_rend_sur_le_montant_recu_et_un_paiement_insuffisant_ne_valide_pas()
    {
        var vm = new MonnaieDialogViewModel();
        // When the dialog opens, the amount received is prefilled with the total, so the change
        // starts at zero and the sale can be validated at once.
        vm.OnDialogOpened(new DialogParameters { { "total", 1250m } });
        Assert.Equal(1250m, vm.MontantRecu);
        Assert.True(vm.ValiderCommand.CanExecute());

        // Change is received minus total: 2000 − 1250 = 750.
        vm.MontantRecu = 2000m;
        Assert.Equal(750m, vm.MonnaieARendre);

        // 1000 is below the 1250 total, so the dialog flags the payment as short and the command
        // is disabled.
        vm.MontantRecu = 1000m;
        Assert.True(vm.MontantInsuffisant);
        Assert.False(vm.ValiderCommand.CanExecute());
    }

    [Fact]
    public void La_carte_ne_paie_pas_plus_que_le_total_et_un_remboursement_ne_passe_pas_par_elle()
    {
        var vm = new PaiementTpeDialogViewModel();
        vm.OnDialogOpened(new DialogParameters { { "total", 1000m } });
        Assert.Equal(1000m, vm.MontantTPE);
        // A card amount above the total is refused. A card amount of 400 on a total of 1000 leaves
        // 600 to be paid in cash.
        vm.MontantTPE = 1200m;
        Assert.False(vm.ValiderCommand.CanExecute());
        vm.MontantTPE = 400m;
        Assert.Equal(600m, vm.MontantEspeces);
        Assert.True(vm.ValiderCommand.CanExecute());

        var remboursement = new PaiementTpeDialogViewModel();
        // A negative total (a refund) starts with 0 on the card, and any card amount at all blocks
        // validation.
        remboursement.OnDialogOpened(new DialogParameters { { "total", -300m } });
        Assert.Equal(0m, remboursement.MontantTPE);
        Assert.True(remboursement.ValiderCommand.CanExecute());
        remboursement.MontantTPE = 100m;
        Assert.False(remboursement.ValiderCommand.CanExecute());
    }
}
