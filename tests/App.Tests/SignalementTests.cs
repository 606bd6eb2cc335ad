using DalvoNo.Modules.Support;

namespace App.Tests;

/// <summary>
/// Report a problem (the shell's « Signaler un problème »). Only the subject check runs here: the
/// sending stops the captures (WPF images) and the spool seals its bundle with DPAPI (Windows).
/// </summary>
public class SignalementTests
{
    [Fact]
    public void Un_signalement_sans_sujet_est_refuse()
    {
        var vm = new SignalerProblemeViewModel { Sujet = "  ", Description = "Le ticket ne sort pas" };
        bool ferme = false;
        vm.RequestClose += _ => ferme = true;

        Assert.False(vm.SendCommand.CanExecute());
        vm.SendCommand.Execute();
        Assert.False(ferme);

        vm.Sujet = "Imprimante";
        Assert.True(vm.SendCommand.CanExecute());
    }
}
