using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties.Ventes;
using Prism.Ioc;
using Prism.Unity;

namespace Sales.Tests;

/// <summary>At start the sales module loads the products whose sold quantity may be typed by hand.</summary>
[Collection(CollectionVentes.Nom)]
public class QuantiteSortieTests(BaseDeVentes b)
{
    [Fact]
    public async Task Au_demarrage_les_produits_designes_sont_charges()
    {
        ProduitSet Produit() => new() { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13] };
        var (designe, autre) = (Produit(), Produit());
        using (var db = b.Fabrique())
        {
            db.AddRange(designe, autre);
            await db.SaveChangesAsync();
            // EF never writes the flag (the Parametres screen sets it by SQL).
            await db.Database.ExecuteSqlAsync($"UPDATE \"Produits\" SET \"QteModifiableManuellement\" = true WHERE \"Id\" = {designe.Id}");
        }
        var conteneur = new UnityContainerExtension();
        conteneur.RegisterInstance(b.Fabrique);

        new VentesModule().OnInitialized(conteneur);
        await PolitiqueQteSortie.ChargerAsync();

        Assert.True(PolitiqueQteSortie.EstDesigne(designe.Id));
        Assert.False(PolitiqueQteSortie.EstDesigne(autre.Id));
    }
}
