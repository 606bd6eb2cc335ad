using System.Reflection;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.UI.Grid;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Officine;

namespace People.Tests;

/// <summary>
/// Pharmacy identity: the screen edits the single row. Its Save button is an AppCommand, whose
/// Execute mentions MessageBox (WPF), so the test enters at the action the button runs.
/// </summary>
public class OfficineTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public OfficineTests(PgDatabase db) => _db = db;

    private async Task<OfficineViewModel> OuvrirAsync()
    {
        var vm = new OfficineViewModel(new Repository<OfficineSet>(_db.Fabrique), null!);
        for (var i = 0; i < 200 && vm.Officine is null; i++) await Task.Delay(50);
        return vm;
    }

    private static Task EnregistrerAsync(OfficineViewModel vm) => (Task)typeof(OfficineViewModel)
        .GetMethod("SaveAction", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, null)!;

    [Fact]
    public async Task L_officine_s_enregistre_en_une_seule_ligne_et_se_relit()
    {
        var vm = await OuvrirAsync();
        Assert.Equal(0, vm.Officine.Id);
        vm.Officine.NomOfficine = "Pharmacie du Centre";
        await EnregistrerAsync(vm);
        Assert.Equal("Pharmacie du Centre", GridReportBranding.Officine); // printed on the sheets and grid PDF reports
        vm.Officine.Telephone = "021 00 00 00";
        await EnregistrerAsync(vm);

        var relue = await OuvrirAsync();
        Assert.Equal(("Pharmacie du Centre", "021 00 00 00"), (relue.Officine.NomOfficine, relue.Officine.Telephone));
        relue.Officine.Adresse = "1 rue Didouche";
        await EnregistrerAsync(relue);
        await using var ctx = _db.Contexte();
        Assert.Equal("1 rue Didouche", (await ctx.Set<OfficineSet>().SingleAsync()).Adresse);
    }
}
