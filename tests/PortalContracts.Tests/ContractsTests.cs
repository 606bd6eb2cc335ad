/*
 * Checks the JSON options the portal contracts share over the wire. Lenient converters read
 * decimals and integers from either JSON numbers or numeric strings, and they reject text,
 * booleans and fractional integers with JsonException. An agent request carrying a serialized
 * payload makes a round trip in camelCase with enums written as text, and so does its response.
 */
using System.Text.Json;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace PortalContracts.Tests;

public class ConvertisseursSouplesTests
{
    /// <summary>
    /// Every read goes through WireJson.Options, the same options the contracts are written with.
    /// </summary>
    private static T Lire<T>(string json) => JsonSerializer.Deserialize<T>(json, WireJson.Options)!;

    [Fact]
    public void Decimal_lu_en_nombre_ou_en_chaine()
    {
        Assert.Equal(2.5m, Lire<LignePanierRequest>("""{"ligneEntreeId":1,"qte":2.5}""").Qte);
        // The string "2.5" reads the same as the number 2.5.
        Assert.Equal(2.5m, Lire<LignePanierRequest>("""{"ligneEntreeId":1,"qte":"2.5"}""").Qte);
    }

    [Fact]
    public void Decimal_nullable_garde_null_et_lit_la_chaine()
    {
        // A nullable decimal keeps an explicit null, and "100" as a string reads as 100.
        var v = Lire<VenteLibreRequest>("""{"sessionSetId":1,"lignes":[],"versement":null,"montantTPE":"100"}""");
        Assert.Null(v.Versement);
        Assert.Equal(100m, v.MontantTPE);
        Assert.Equal(12m, Lire<VenteLibreRequest>("""{"sessionSetId":1,"lignes":[],"versement":"12"}""").Versement);
    }

    [Fact]
    public void Entier_lu_en_nombre_ou_en_chaine()
    {
        Assert.Equal(3, Lire<ServiceVenteRequest>("""{"servicePharmacieId":1,"quantite":3}""").Quantite);
        Assert.Equal(3, Lire<ServiceVenteRequest>("""{"servicePharmacieId":1,"quantite":"3"}""").Quantite);
    }

    [Theory]
    [InlineData("""{"ligneEntreeId":1,"qte":"deux"}""")]
    [InlineData("""{"ligneEntreeId":1,"qte":true}""")]
    public void Decimal_refuse_ce_qui_n_est_pas_un_nombre(string json)
        => Assert.Throws<JsonException>(() => Lire<LignePanierRequest>(json));

    /// <summary>
    /// 2.5 is refused for an integer field rather than truncated to 2.
    /// </summary>
    [Theory]
    [InlineData("""{"servicePharmacieId":1,"quantite":2.5}""")]
    [InlineData("""{"servicePharmacieId":1,"quantite":"x"}""")]
    public void Entier_refuse_ce_qui_n_est_pas_un_entier(string json)
        => Assert.Throws<JsonException>(() => Lire<ServiceVenteRequest>(json));
}

public class EchangeAgentTests
{
    [Fact]
    public void Requete_et_reponse_font_l_aller_retour_en_camelCase_avec_enums_en_texte()
    {
        var charge = JsonSerializer.Serialize(new ReclamationsListRequest(FiltreReclamations.Reglees), WireJson.Options);
        Assert.Contains("\"filtre\":\"Reglees\"", charge);
        // The payload is passed as the already-serialized charge string, not as an object.
        var requete = new AgentRequest(Guid.NewGuid(), AgentMethods.ReclamationsList, 1, charge, EmployeId: 7);

        var json = JsonSerializer.Serialize(requete, WireJson.Options);
        Assert.Contains("\"correlationId\"", json);
        // The request is written without a "params" key, yet reading it back restores Params, and
        // the filter is recovered from it.
        Assert.DoesNotContain("\"params\"", json);
        var relue = JsonSerializer.Deserialize<AgentRequest>(json, WireJson.Options)!;
        Assert.Equal(requete, relue);
        Assert.Equal(FiltreReclamations.Reglees, relue.Params.GetPropertyOrDefault<ReclamationsListRequest>()!.Filtre);

        var reponse = new AgentResponse(requete.CorrelationId, "Ok", PayloadJson: "[]", AgentVersion: "1.0");
        // The response must come back equal after one serialize and deserialize pass.
        Assert.Equal(reponse, JsonSerializer.Deserialize<AgentResponse>(JsonSerializer.Serialize(reponse, WireJson.Options), WireJson.Options));
    }
}
