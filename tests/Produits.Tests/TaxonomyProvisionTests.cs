/*
 * Each test instance starts the sync server on a free local port in InitializeAsync and disposes
 * of it in DisposeAsync, as xUnit does for IAsyncLifetime. Tests build TaxonomyProvisionClient
 * against that URL. They cover photo batches that create one product per group and recognise a
 * resend, text signals that return the product name or a rejection, and the refusals for missing
 * or wrong credentials.
 */
using DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;
using Microsoft.AspNetCore.Builder;
using SyncServer;

namespace Produits.Tests;

/// <summary>
/// Parapharmacy photos sent to the taxonomy service provision a catalogue product
/// (TaxonomyProvisionClient against the sync-server stand-in).
/// </summary>
public class TaxonomyProvisionTests : IAsyncLifetime
{
    private WebApplication _serveur = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        _serveur = SyncServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _serveur.StartAsync();
        _url = _serveur.Urls.First();
    }

    public async Task DisposeAsync() => await _serveur.DisposeAsync();

    /// <summary>
    /// One request item carries one group of photos.
    /// </summary>
    private static ProvisionRequestItem Photos(params byte[][] photos)
    {
        var item = new ProvisionRequestItem();
        item.Photos.AddRange(photos);
        return item;
    }

    [Fact]
    public async Task Un_lot_de_photos_provisionne_un_produit_par_groupe_et_reconnait_le_doublon()
    {
        // The fourth argument is passed as "officine-1" in this test only.
        var client = new TaxonomyProvisionClient(_url, "sync", "sync", "officine-1");
        var creme = new byte[] { 1, 2, 3, 4 };

        // Two groups with different bytes give two approved products with different committed Ids.
        var premiers = await client.ProvisionBatchAsync([Photos(creme), Photos([9, 9])]);
        Assert.Equal(2, premiers.Count);
        Assert.All(premiers, r => Assert.True(r.IsApproved));
        Assert.NotNull(premiers[0].CommittedProductId);
        Assert.NotEqual(premiers[0].CommittedProductId, premiers[1].CommittedProductId);

        // Sending the same bytes again is flagged as a duplicate and points to the first product.
        var encore = await client.ProvisionBatchAsync([Photos(creme)]);
        Assert.True(encore.Single().IsDuplicate);
        Assert.Equal(premiers[0].CommittedProductId, encore.Single().CommittedProductId);
    }

    [Fact]
    public async Task Les_signaux_portent_le_nom_du_produit_provisionne()
    {
        var client = new TaxonomyProvisionClient(_url, "sync", "sync");

        // The blank signal " " comes back with the verdict "rejected", and the other signal is
        // approved under its own name.
        var resultats = await client.ProvisionSignalsBatchAsync(["Crème solaire SPF50", " "]);

        Assert.True(resultats[0].IsApproved);
        Assert.Equal("Crème solaire SPF50", resultats[0].NomCommercial);
        Assert.Equal("rejected", resultats[1].Verdict);
    }

    [Fact]
    public async Task Sans_identifiants_ou_avec_de_mauvais_le_provisionnement_est_refuse()
    {
        // Empty credentials throw InvalidOperationException. A wrong password gets
        // HttpRequestException with a message starting "Auth 401".
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new TaxonomyProvisionClient(_url, "", "").ProvisionBatchAsync([Photos([1])]));

        var refus = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new TaxonomyProvisionClient(_url, "sync", "faux").ProvisionBatchAsync([Photos([1])]));
        Assert.StartsWith("Auth 401", refus.Message);
    }
}
