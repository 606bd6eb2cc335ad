using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Clients.CniScan;
using DalvoNo.Modules.Clients.Credit;

namespace People.Tests;

/// <summary>Fiche client : lecture de la CNI et clé anti-doublon.</summary>
public class ClientsRulesTests
{
    [Fact]
    public void Cni_labels_are_read_and_the_nin_hash_ignores_formatting()
    {
        const string verso = "CARTE NATIONALE D'IDENTITE\nNOM: BENALI\nPRENOM: KARIM\nNE LE: 05/03/1990\nADRESSE: 12 RUE DES PINS ORAN";

        var data = CniOcrParser.Parse(verso);

        Assert.Equal(CniDocumentType.Cni, data.DocumentType);
        Assert.Equal(CniSide.Back, CniOcrParser.DetectSide(verso));
        Assert.Equal("Benali", data.Nom);
        Assert.Equal("Karim", data.Prenom);
        Assert.Equal("05/03/1990", data.DateNaissance);
        // Anti-doublon : le même NIN, quelle que soit sa mise en forme, donne la même clé ;
        // un NIN sans chiffres n'en donne aucune.
        Assert.Equal(NinHasher.Hash("1099 0123-4567"), NinHasher.Hash("109901234567"));
        Assert.Null(NinHasher.Hash("(NO NIN)"));
    }

    [Fact]
    public void Cni_card_number_and_emission_date_are_read_apart_from_check_digit_and_birth_date()
    {
        var verso = CniOcrParser.Parse("IDDZA1234567894<<<<<<<<<<<<<<<\n0504129M3105318DZA<<<<<<<<<<<0\nBENALI<<KARIM<<<<<<<<<<<<<<<<<");
        Assert.Equal("123456789", verso.NPI);

        var recto = CniOcrParser.Parse("CARTE NATIONALE D'IDENTITE\n2005.04.12@m\n2021.06.01\n2031.05.31");
        Assert.Equal("12/04/2005", recto.DateNaissance);
        Assert.Equal("01/06/2021", recto.DateEmission);
    }

    [Fact]
    public void Unreadable_scan_gives_an_unknown_document()
    {
        Assert.Equal(CniDocumentType.Unknown, CniOcrParser.Parse("   ").DocumentType);
        Assert.Equal(CniSide.Unknown, CniOcrParser.DetectSide(""));
    }

    /// <summary>Crédit client : le seuil se franchit strictement, un versement le fait respecter.</summary>
    [Fact]
    public void Credit_ceiling_is_overrun_only_above_the_limit_and_tells_what_to_pay()
    {
        var situation = new SituationCredit("BENALI Karim", Seuil: 10000m, Solde: 8000m, ContributionEnregistree: 0m);

        Assert.Null(SeuilCreditClient.EvaluerVente(situation, 2000m));
        var depassement = SeuilCreditClient.EvaluerVente(situation, 2500m);
        Assert.NotNull(depassement);
        Assert.Equal(500m, depassement!.AVerserEnPlus);
        Assert.Contains("au moins 500", SeuilCreditClient.Message(depassement).Replace('\u00A0', ' ').Replace('\u202F', ' '));

        // Pas de seuil (0) : jamais de dépassement ; une vente qui ne monte pas la dette passe toujours.
        Assert.Null(SeuilCreditClient.Evaluer("x", 0m, 50000m, 0m, 9000m));
        Assert.Null(SeuilCreditClient.Evaluer("x", 100m, 500m, 300m, 200m));
    }
}
