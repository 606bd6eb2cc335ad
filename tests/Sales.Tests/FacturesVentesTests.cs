/*
 * Validates invoices made for counter sales through FactureVenteRepository. Invoices of the same
 * year take consecutive order numbers, and the invoice number is built from the year and the order
 * number. The repository can tell whether a sale already has an invoice, and the database refuses
 * a second invoice for the same sale.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.FacturesVentes;

namespace Sales.Tests;

/// <summary>A private invoice made from a counter sale, numbered per year.</summary>
[Collection(CollectionVentes.Nom)]
public class FacturesVentesTests(BaseDeVentes b)
{
    private readonly FactureVenteRepository _repo = new(b.Fabrique);

    /// <summary>
    /// The amounts add up: 420.17 excluding tax + 79.83 of tax = 500 including tax. The same
    /// template serves every sale id.
    /// </summary>
    private static FactureVenteSet Facture(int venteId) => new()
    {
        SortieVenteLibreId = venteId,
        NomClient = "SARL Test",
        MontantHT = 420.17m,
        MontantTVA = 79.83m,
        MontantTTC = 500m,
        DateFacture = DateTime.Now,
    };

    [Fact]
    public async Task Les_factures_d_une_annee_se_suivent_et_la_vente_est_marquee_facturee()
    {
        var v1 = await Donnees.VenteLibreAsync(b.Fabrique);
        var v2 = await Donnees.VenteLibreAsync(b.Fabrique);

        var f1 = await _repo.ValiderNouveauAsync(Facture(v1));
        var f2 = await _repo.ValiderNouveauAsync(Facture(v2));

        // Two invoices validated one after the other take consecutive order numbers, whatever
        // other tests have already used.
        Assert.Equal(f1.NumeroOrdre + 1, f2.NumeroOrdre);
        // The order number is zero-padded to four digits, so order 12 gives F-<current year>-0012.
        Assert.Equal($"F-{DateTime.Now.Year}-{f2.NumeroOrdre:D4}", f2.NumeroFacture);
        Assert.True(await _repo.ExisteDejaAsync(v1));
        Assert.False(await _repo.ExisteDejaAsync(v2 + 1000));
    }

    [Fact]
    public async Task Une_vente_ne_recoit_qu_une_facture()
    {
        var v = await Donnees.VenteLibreAsync(b.Fabrique);
        await _repo.ValiderNouveauAsync(Facture(v));

        // The second invoice for the same sale fails when it is saved, with a DbUpdateException
        // raised by the database.
        await Assert.ThrowsAnyAsync<Microsoft.EntityFrameworkCore.DbUpdateException>(() => _repo.ValiderNouveauAsync(Facture(v)));
    }
}
