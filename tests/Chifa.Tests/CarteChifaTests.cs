/*
 * Reads a test insured's card through APICNAS from a JSON card image whose path is given in the
 * APICNAS_CARTE environment variable. It then checks both the card library classes and the lines
 * the worker writes to its pipe. The constructor writes the image: a version flag, a serial
 * number, field values keyed by card field name, and raw hex files. Dispose clears the variable
 * and deletes the file. The variable is process-wide, so nothing else reading it may run in
 * parallel with these tests.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using APICNAS;
using CHIFA_Library;
using DalvoNo.ChifaWorker;
using Newtonsoft.Json.Linq;

namespace Chifa.Tests;

/// <summary>
/// The card library and the worker read an insured's card through the APICNAS stand-in, from a card
/// image written here. The tests share the process-wide APICNAS_CARTE, so they stay in one class.
/// </summary>
public class CarteChifaTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps card images apart in the shared temporary folder.
    /// </summary>
    private readonly string fichierCarte = Path.Combine(Path.GetTempPath(), $"carte_{Guid.NewGuid():N}.json");

    public CarteChifaTests()
    {
        // Dates are stored as DDMMYYYY digits and read back with slashes; the rate codes "1" and
        // "2" come back as 80 % and 100 %.
        var donnees = new Dictionary<string, string>
        {
            ["CS.ASSURE.NUMERO"] = "800315001234", ["CS.ASSURE.NOMLA"] = "BENALI", ["CS.ASSURE.PRENOMLA"] = "KARIM",
            ["CS.ASSURE.DATENAISSANCE"] = "15031980", ["CS.ASSURANCE.STATUT"] = "01", ["CS.ASSURANCE.POSITION"] = "09",
            ["CS.ASSURANCE.CENTREAFFI"] = "160", ["CS.DROITS.DATEFIN"] = "31122026", ["CS.DROITS.TAUX"] = "1",
            ["CS.ADMIN.TYPE"] = "0",
            ["CS.BENEFICIAIRE.NUMERO"] = "800315001234", ["CS.BENEFICIAIRE.ADRESSE"] = "12 RUE DIDOUCHE ALGER",
            ["CS.AD.RANG.AD1"] = "01", ["CS.AD.NOMLA.AD1"] = "BENALI", ["CS.AD.PRENOMLA.AD1"] = "AMINA",
            ["CS.AD.DATENAISSANCE.AD1"] = "02072012", ["CS.AD.TAUX.AD1"] = "2", ["CS.AD.DATEFIN.AD1"] = "31122026",
            ["CS.AD.RANG.AD2"] = "02", ["CS.AD.NOMLA.AD2"] = "BENALI", ["CS.AD.PRENOMLA.AD2"] = "SAMIA",
            ["CS.ALD1.TRAIT1.NOM"] = "METFORMINE 850MG", ["CS.ALD1.TRAIT1.QUANTITE"] = "3", ["CS.ALD1.TRAIT1.DUREE"] = "6",
            ["CS.ALD1.TRAIT2.NOM"] = "INSULINE", ["CS.ALD1.TRAIT2.QUANTITE"] = "1", ["CS.ALD1.TRAIT2.DUREE"] = "3",
            ["CS.ACTEBENEF.DATE.ACTE1"] = "10032024", ["CS.ACTEBENEF.FACTURE.ACTE1"] = "F0042",
        };
        var fichiers = new Dictionary<string, string>
        {
            // ALD-1 as the library expects it when the reference name is missing: tag 7051, 4041, length, ASCII name.
            ["ALD-1"] = "7051" + "0000" + "4041" + "0008" + Convert.ToHexString(Encoding.ASCII.GetBytes("DIABETE2")),
        };
        File.WriteAllText(fichierCarte, System.Text.Json.JsonSerializer.Serialize(new
        {
            Version2 = true, NumeroSerie = "0030F34E84", Donnees = donnees, Fichiers = fichiers
        }));
        Environment.SetEnvironmentVariable("APICNAS_CARTE", fichierCarte);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APICNAS_CARTE", null);
        File.Delete(fichierCarte);
    }

    [Fact]
    public void La_bibliotheque_lit_l_assure_ses_ayants_droit_et_ses_traitements()
    {
        Session session = Session.Ouvrir(TypeSession.OUVERTURE);
        var assure = new AS();
        assure.Lire_AS(session);
        var ayantDroit = new AD();
        // Rank 1 reads the AD1 keys. Rank 3 has no keys at all, and its fields are expected to be
        // empty strings rather than an error.
        ayantDroit.Lire_AD(session, 1);
        var absent = new AD();
        absent.Lire_AD(session, 3);
        var traitement = new TRAIT();
        // The last two arguments select ALD1 and its second treatment, so the entry read is the
        // second of that affection's treatments.
        traitement.Lire_TRAIT(session, 1, 2);

        Assert.Equal(("800315001234", "15/03/1980", "31/12/2026", "80 %", "2"),
            (assure.CS_ASSURE_NUMERO, assure.CS_ASSURE_DATENAISSANCE, assure.CS_DROITS_DATEFIN, assure.CS_DROITS_TAUX2, assure.CS_CARD_VERSION));
        Assert.Equal(("01", "AMINA", "02/07/2012", "100 %"),
            (ayantDroit.CS_AD_RANG_AD, ayantDroit.CS_AD_PRENOMLA_AD, ayantDroit.CS_AD_DATENAISSANCE_AD, ayantDroit.CS_AD_TAUX2_AD));
        Assert.Equal("", absent.CS_AD_RANG_AD);
        Assert.Equal(("INSULINE", "1", "3"), (traitement.CS_ALD_TRAIT_NOM, traitement.CS_ALD_TRAIT_QUANTITE, traitement.CS_ALD_TRAIT_DUREE));
    }

    [Fact]
    public void Sans_nom_d_affection_au_referentiel_la_session_CPS_lit_le_fichier_ALD()
    {
        var affection = new AFFECTION();
        // Only a CPS session falls back to the ALD-1 file. The same call in an OUVERTURE session
        // leaves the name empty, since the data holds no reference name.
        affection.Lire_AFFECTION(Session.Ouvrir(TypeSession.CPS), 1);
        var sansCps = new AFFECTION();
        sansCps.Lire_AFFECTION(Session.Ouvrir(TypeSession.OUVERTURE), 1);

        Assert.Equal("DIABETE2", affection.CS_ALD_NOM);
        Assert.Equal("", sansCps.CS_ALD_NOM);
    }

    [Fact]
    public void Le_worker_publie_l_insertion_avec_les_champs_attendus_par_l_application()
    {
        // A unique pipe name keeps this run apart from any other pipe on the machine.
        string nomPipe = "ChifaPipe_Test_" + Guid.NewGuid().ToString("N");
        using var serveur = new NamedPipeServerStream(nomPipe, PipeDirection.Out);
        using var client = new NamedPipeClientStream(".", nomPipe, PipeDirection.In);
        // The server's wait is started before the client connects so the two ends meet; both waits
        // are bounded to five seconds.
        Task connexion = serveur.WaitForConnectionAsync();
        client.Connect(5000);
        connexion.Wait(5000);
        Type program = typeof(DelivrancesCarte).Assembly.GetType("DalvoNo.ChifaWorker.Program")!;
        // Reflection puts the connected server stream into the worker's private static
        // _pipeServer, so OnCardInserted writes to this pipe.
        program.GetField("_pipeServer", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, serveur);

        // An empty ChifaData is passed; every field asserted below comes from the card image.
        program.GetMethod("OnCardInserted", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { new ChifaData() });

        using var lecteur = new StreamReader(client);
        // The worker writes one JSON line per event, READING first and then INSERTED.
        Assert.Equal("READING", (string)JObject.Parse(lecteur.ReadLine()!)["EventCard"]!);
        JObject insertion = JObject.Parse(lecteur.ReadLine()!);
        Assert.Equal("INSERTED", (string)insertion["EventCard"]!);
        Assert.Equal("0", (string)insertion["CardType"]!);
        Assert.Equal("800315001234", (string)insertion["NSS"]!);
        Assert.Equal("BENALI", (string)insertion["DonneesAssure"]!);
        Assert.Equal("KARIM", (string)insertion["PrenomAssure"]!);
        Assert.Equal("12 RUE DIDOUCHE ALGER", (string)insertion["AdresseAssure"]!);
        // The insured's rate code "1" appears as the fraction 0.8, and the dependent's code "2" as
        // 1.0.
        Assert.Equal(0.8, (double)insertion["TauxCouverture"]!);
        Assert.True((bool)insertion["IsPriority"]!);
        // The serial 0030F34E84 comes back as 30F34E84, without its two leading zeros.
        Assert.Equal("30F34E84", (string)insertion["CardSN"]!);
        Assert.Equal(new[] { "METFORMINE 850MG", "INSULINE" }, insertion["Traitements"]!.Select(t => (string)t["Libelle"]!));
        Assert.Equal(new[] { "01", "02" }, insertion["AyantsDroits"]!.Select(a => (string)a["RangAD"]!));
        Assert.Equal(1.0, (double)insertion["AyantsDroits"]![0]!["TauxCouverture"]!);
        // The single act on the card becomes one prescription with folder "00", the date with
        // slashes and the invoice number.
        JToken ordonnance = Assert.Single(insertion["OrdonnancesCarte"]!);
        Assert.Equal(("00", "10/03/2024", "F0042"), ((string)ordonnance["Dossier"]!, (string)ordonnance["Date"]!, (string)ordonnance["Facture"]!));
    }
}
