using System.Reflection;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.FacturesVentes;

namespace Sales.Tests;

/// <summary>
/// A counter sale is invoiced from the sales journal while no till session is open. The
/// new invoice is built as OnNavigatedTo builds it for the sale, and Valider's insert branch (BeforeValiderNouveau,
/// then ValiderNouveau) is run as the view model runs it; the commands themselves and the grid hand-over run on WPF.
/// </summary>
[Collection(CollectionVentes.Nom)]
public class FactureSansSessionTests(BaseDeVentes b)
{
    private sealed class Facture(BaseDeVentes b)
        : FactureVenteViewModel(new FactureVenteRepository(b.Fabrique), new Repository<OfficineSet>(b.Fabrique), null!, null!)
    {
        public async Task<FactureVenteSet> FacturerAsync(int venteId)
        {
            // What OnNavigatedTo does for a sale not yet invoiced (its NouveauCommand runs on WPF, so its action is run).
            NouveauAction();
            Entity.SortieVenteLibreId = venteId;

            var avant = (EventHandler?)typeof(EntityViewModel<FactureVenteSet, int>)
                .GetField("BeforeValiderNouveau", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(this);
            avant?.Invoke(this, EventArgs.Empty);
            return await ValiderNouveau(Entity, null!);
        }
    }

    [Fact]
    public async Task Une_facture_se_cree_sans_session_de_caisse_ouverte_et_sans_employe()
    {
        var vente = await Donnees.VenteLibreAsync(b.Fabrique);

        var facture = await new Facture(b).FacturerAsync(vente);

        var relue = (await new FactureVenteRepository(b.Fabrique).GetBySortieAsync(vente))!;
        Assert.Equal((facture.Id, vente, null), (relue.Id, relue.SortieVenteLibreId, relue.EmployeId));
    }
}
