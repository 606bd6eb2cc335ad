using System.Reflection;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;

namespace Fournisseurs.Tests;

/// <summary>
/// A new supplier saved from the suppliers list with only the fields its form shows (the others, Fax,
/// RegistreDeCommerce, ArticleImposition, NumeroIdentificationFiscal, NumeroCompteBancaire, stay null) is read back.
/// Valider's insert branch (BeforeValiderNouveau, then ValiderNouveau → Repository.AddAsync) is run as the view model
/// runs it; the command itself and the grid hand-over run on WPF.
/// </summary>
public class NouveauFournisseurTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private sealed class Liste(FournisseursRepository r) : FournisseursListViewModel(r, null!, null!)
    {
        public async Task<FournisseurSet> NouveauAsync(Action<FournisseurSet> saisie)
        {
            NouveauAction();
            saisie(Entity);
            var avant = (EventHandler?)typeof(EntityViewModel<FournisseurSet, Guid>)
                .GetField("BeforeValiderNouveau", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(this);
            avant?.Invoke(this, EventArgs.Empty);
            return await ValiderNouveau(Entity, null!);
        }
    }

    [Fact]
    public async Task Un_fournisseur_saisi_avec_les_seuls_champs_du_formulaire_s_enregistre_et_se_relit()
    {
        var repo = new FournisseursRepository(db.Fabrique);
        var vm = new Liste(repo);
        vm.ConfigureFilter(FournisseurStatut.Actifs);

        var cree = await vm.NouveauAsync(f =>
        {
            f.Nom = "HYDRAPHARM";
            f.Adresse = "Zone industrielle, Blida";
            f.Telephone = "025 00 00 00";
            f.Email = "commandes@hydrapharm.test";
            f.Type = TypeFournisseur.Medicament;
            f.FormuleDeVente = TypeEntree.Facture;
            f.DelaiEcheanceJours = 30;
            f.Actif = true;
        });

        var relu = (await repo.GetByIdAsync(cree.Id))!;
        Assert.Equal(("HYDRAPHARM", "025 00 00 00", 30, "MM/YYYY"), (relu.Nom, relu.Telephone, relu.DelaiEcheanceJours, relu.FormatDate));
        Assert.Null(relu.Fax);
        Assert.Null(relu.NumeroCompteBancaire);
    }
}
