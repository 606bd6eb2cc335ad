/*
 * Runs list view models against real repositories. For each entity a row is saved, then the first
 * page is fetched using the view model's own projector, filter, order, page size and includes. The
 * row is reread by key, changed, saved with UpdateAsync, and read back through the same projector.
 * View models receive null for every service these steps never reach. For the HR entities, the
 * projected rows must also carry the employee's full name.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Configurations.ComptesBancaires;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Employes.Conges;
using DalvoNo.Modules.Employes.EmploiDuTemps;
using DalvoNo.Modules.Employes.FichesPaie;

namespace People.Tests;

/// <summary>
/// Les listes. La page que RefreshCommand charge (projection, filtre, tri et taille de page
/// du view model) contient la ligne enregistrée ; ouverte comme UpdateCommand (relue par sa clé) puis
/// validée (UpdateAsync), elle est relue changée. Les étapes sur le dispatcher WPF ne tournent pas ici.
/// </summary>
public class ListesTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>
    /// Returns the row reread through the list's projector, so fields filled only by the
    /// projection, such as the employee's full name, are present. The cast back to T requires the
    /// projector to produce T.
    /// </summary>
    private async Task<T> ChargerModifierAsync<T>(EntityViewModel<T, int> vm, Repository<T> repo, T ligne, Action<T> changer)
        where T : BindableBase, IPKable<int>, new()
    {
        await using (var ctx = db.Contexte()) { ctx.Add(ligne); await ctx.SaveChangesAsync(); }
        // Offset 0 with the view model's page size means the new row must land on the first page
        // under the view's own order. Assert.Single then fails if the filter hides the row or it
        // falls past that page.
        var page = await repo.GetOffsetPaginatedIPKablesAsync(vm.CurrentProjector, vm.RefreshPredicate.AndAlso(vm.BaseFilter),
            vm.RefreshOrder, vm.PageSize, 0, null, false, vm.Includs);
        var id = Assert.Single(page, l => l.Id == ligne.Id).Id;
        // The row is reloaded by key instead of reusing the projected copy, so the change is
        // applied to the entity as the repository reads it.
        var ouverte = (await repo.GetFirstOrDefaultAsync(e => e.Id.Equals(id)))!;
        changer(ouverte);
        await repo.UpdateAsync(ouverte);
        return (T)(await repo.GetProjectedByIdAsync(vm.CurrentProjector, ligne.Id))!;
    }

    /// <summary>Clients, postes, dépôts et comptes bancaires.</summary>
    [Fact]
    public async Task Les_fiches_se_chargent_et_s_enregistrent_modifiees()
    {
        var clients = new ClientsRepository(db.Fabrique);
        // Only the repository and the factory are real arguments; the null ones are dependencies
        // that refresh and update do not reach.
        Assert.Equal("Rue 5", (await ChargerModifierAsync(new ClientsViewModel(clients, null!, null!, null!, null!, null!, db.Fabrique, null!), clients,
            new ClientSet { Nom = "SAIDI", Prenom = "Lina", Actif = true }, c => c.Adresse = "Rue 5")).Adresse);
        var postes = new PostesRepository(db.Fabrique);
        Assert.Equal("Caisse 2", (await ChargerModifierAsync(new PostesViewModel(postes, null!, null!), postes,
            new PosteSet { NomPC = "PC-1", NumeroSerie = "SN-1", NomCaisse = "C1" }, p => p.NomCaisse = "Caisse 2")).NomCaisse);
        var depots = new Repository<DepotSet>(db.Fabrique);
        Assert.False((await ChargerModifierAsync(new DepotsViewModel(depots, null!), depots,
            new DepotSet { Designation = "Réserve", Actif = true }, d => d.Actif = false)).Actif);
        var comptes = new Repository<CompteSet>(db.Fabrique);
        Assert.Equal("CPA", (await ChargerModifierAsync(new ComptesViewModel(comptes), comptes,
            new CompteSet { Designation = "BNA", RIB = "001", Description = "" }, c => c.Designation = "CPA")).Designation);
    }

    /// <summary>Congés, emploi du temps et fiches de paie : chaque ligne porte le nom de l'employé.</summary>
    [Fact]
    public async Task Les_listes_rh_se_chargent_avec_l_employe_et_s_enregistrent_modifiees()
    {
        // The three HR rows share one employee, so each projection must resolve the same name.
        var employe = new EmployeSet { Nom = "HADDAD", Prenom = "Amine", Actif = true };
        await using (var ctx = db.Contexte()) { ctx.Add(employe); await ctx.SaveChangesAsync(); }

        var conges = new Repository<CongeSet>(db.Fabrique);
        var conge = await ChargerModifierAsync(new CongesViewModel(conges, new Repository<EmployeSet>(db.Fabrique), null!), conges,
            new CongeSet { EmployeSetId = employe.Id, DateDebut = new(2026, 7, 1), DateFin = new(2026, 7, 10), Motif = "" }, c => c.Motif = "Été");
        // The expected full name is the last name then the first name, separated by one space.
        Assert.Equal(("HADDAD Amine", "Été"), (conge.EmployeNomComplet, conge.Motif));
        var horaires = new Repository<JourTravailSet>(db.Fabrique);
        var jour = await ChargerModifierAsync(new EmploiDuTempsViewModel(horaires, null!), horaires,
            new JourTravailSet { EmployeSetId = employe.Id, Jour = DayOfWeek.Monday, Shift1Debut = new(8, 0, 0) }, j => j.Shift1Fin = new(13, 0, 0));
        // Shift1Fin starts unset and only the change gives it a value, so reading back 13:00
        // proves the update was saved.
        Assert.Equal(("HADDAD Amine", new TimeSpan(13, 0, 0)), (jour.EmployeNomComplet, jour.Shift1Fin!.Value));
        var fiches = new Repository<FichePaieSet>(db.Fabrique);
        var fiche = await ChargerModifierAsync(new FichesPaieViewModel(fiches, null!, null!), fiches,
            new FichePaieSet { EmployeSetId = employe.Id, Mois = 6, Annee = 2026, SalaireDeBase = 40000m }, f => f.SalaireDeBase = 45000m);
        Assert.Equal(("HADDAD Amine", 45000m), (fiche.EmployeNomComplet, fiche.SalaireDeBase));
    }
}
