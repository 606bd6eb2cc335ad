/*
 * Drives ChifaListenerService against test pipe servers. In the first test the listener connects
 * as a client to the monitor pipe, and the test writes the worker's JSON lines, one per event.
 * Each listener event completes a TaskCompletionSource, so the assertions can await the results
 * once removal is seen. The second test checks that the history request goes out on a separate
 * command pipe and returns false when no server is listening. The pipe names are fixed, so the
 * shared collection keeps these tests from running in parallel.
 */
using System.IO.Pipes;
using DalvoNo.Modules.CHIFA.Services;
using Newtonsoft.Json;

namespace ChifaModule.Tests;

/// <summary>
/// Lecture de carte : le client des pipes de l'agent, face à un serveur de test qui écrit
/// les lignes JSON telles que ChifaWorker (Program.cs) les sérialise.
/// </summary>
[Collection("pipes")]
public class ChifaListenerServiceTests
{
    [Fact]
    public async Task Les_lignes_de_l_agent_deviennent_les_evenements_carte()
    {
        // The server is created first so that a server end exists when StartWorkerAndListen
        // connects.
        using var serveur = new NamedPipeServerStream("ChifaPipe_Monitor", PipeDirection.Out);
        var listener = new ChifaListenerService();
        var insere = new TaskCompletionSource<ClientFromChifa>();
        var delivrances = new TaskCompletionSource<DelivrancesPuce>();
        var echec = new TaskCompletionSource<string>();
        var retiree = new TaskCompletionSource();
        // CardReading carries no data, so an atomically incremented counter records how often it
        // fired.
        int lectures = 0;
        listener.CardReading += () => Interlocked.Increment(ref lectures);
        // TrySetResult keeps the first payload of each kind and ignores any later one.
        listener.CardInserted += c => insere.TrySetResult(c);
        listener.DelivrancesRecues += d => delivrances.TrySetResult(d);
        listener.DelivrancesEchec += m => echec.TrySetResult(m);
        listener.CardRemoved += () => retiree.TrySetResult();

        listener.StartWorkerAndListen();
        // If the listener never connects, the test fails after ten seconds instead of hanging.
        await serveur.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // AutoFlush sends each line at once, so the listener receives the events in the order they
        // are written.
        var ecrivain = new StreamWriter(serveur) { AutoFlush = true };

        // Mêmes objets anonymes et même sérialiseur que le worker.
        await ecrivain.WriteLineAsync(JsonConvert.SerializeObject(new { EventCard = "READING" }));
        await ecrivain.WriteLineAsync(JsonConvert.SerializeObject(new
        {
            EventCard = "INSERTED", CardType = "0", NSS = "800315001234", RangAD = "00",
            DonneesAssure = "BENALI", PrenomAssure = "KARIM", DateNaissance = "01/02/1980",
            AdresseAssure = "12 RUE DIDOUCHE ALGER", CentreAffiliation = "16001", DateFinDroit = "31/12/2026",
            TauxCouverture = 0.8, IsPriority = true, CardSN = "30F34E84",
            Traitements = new[] { new { Code = "7", Libelle = "METFORMINE 850MG", Quantite = "2", DureeMois = "3" } },
            AyantsDroits = new[] { new { NSSAssure = "800315001234", RangAD = "01", NomAD = "BENALI", PrenomAD = "SARA",
                DateNaissanceAD = "05/06/2010", Adresse = "12 RUE DIDOUCHE ALGER", CentreAffiliation = "16001",
                DateFinDroit = "31/12/2026", TauxCouverture = 1 } },
            OrdonnancesCarte = new[] { new { Dossier = "01", Date = "10/03/2024", Facture = "F0042" } }
        }));
        // An unparsable line sits between valid events; the events after it must still arrive, so
        // the listener must skip it and keep reading.
        await ecrivain.WriteLineAsync("ligne illisible");
        await ecrivain.WriteLineAsync(JsonConvert.SerializeObject(new
        {
            EventCard = "DELIVRANCES", NSS = "800315001234", CarteV2 = true, Complete = false,
            Delivrances = new[] { new { Rang = "01", NumEnr = "N12", Qte = 2m, Duree = 30m, Posologie = "1x2", Ppa = 350.5m,
                DateDeliv = "2024-03-10", DatePresc = "2024-03-09", NumFactDeliv = "F0042", CodePsDeliv = "PS1" } }
        }));
        await ecrivain.WriteLineAsync(JsonConvert.SerializeObject(new { EventCard = "DELIVRANCES_ECHEC", Message = "Aucune carte insérée." }));
        await ecrivain.WriteLineAsync(JsonConvert.SerializeObject(new { EventCard = "REMOVED" }));

        // REMOVED is written last, so its event marks the end of the stream; the other results are
        // awaited after it without their own timeout.
        await retiree.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, lectures);

        var carte = await insere.Task;
        // RangAD becomes Rang, CardType TypeCarte, DonneesAssure Nom, and the double 0.8 the
        // decimal Taux.
        Assert.Equal(("800315001234", "00", "0", "BENALI", "KARIM"), (carte.NSS, carte.Rang, carte.TypeCarte, carte.Nom, carte.Prenom));
        Assert.Equal(("12 RUE DIDOUCHE ALGER", "16001", "31/12/2026", 0.8m, "30F34E84"),
            (carte.Adresse, carte.Centre, carte.DateFinDroits, carte.Taux, carte.NumSerie));
        var traitement = Assert.Single(carte.Traitements);
        // The treatment's string Code "7" becomes the integer NumAffection, and Libelle goes into
        // CodeDCI.
        Assert.Equal((7, "METFORMINE 850MG", "2", "3"), (traitement.NumAffection, traitement.CodeDCI, traitement.Qte, traitement.Duree));
        var ayantDroit = Assert.Single(carte.AyantsDroits);
        Assert.Equal(("800315001234", "01", "SARA", 1m), (ayantDroit.NSS, ayantDroit.Rang, ayantDroit.Prenom, ayantDroit.Taux));
        var ordonnance = Assert.Single(carte.Ordonnances);
        Assert.Equal(("01", "10/03/2024", "F0042"), (ordonnance.Rang, ordonnance.Date, ordonnance.NumFacture));

        var puce = await delivrances.Task;
        Assert.Equal(("800315001234", true, false), (puce.NSS, puce.DelivrancesCarteV2, puce.DelivrancesCarteComplete));
        var d = Assert.Single(puce.DelivrancesCarte);
        // Rang, Duree and Posologie are sent in the delivery but not asserted; NumFactDeliv maps
        // to NumFacture and CodePsDeliv to CodePs.
        Assert.Equal(("N12", 2m, 350.5m, "2024-03-10", "F0042", "PS1"), (d.NumEnr, d.Qte, d.Ppa, d.DateDeliv, d.NumFacture, d.CodePs));

        Assert.Equal("Aucune carte insérée.", await echec.Task);
    }

    [Fact]
    public async Task La_demande_d_historique_part_sur_le_pipe_des_commandes_et_echoue_sans_agent()
    {
        // With no command server yet, the request fails and returns false rather than throwing.
        Assert.False(await ChifaListenerService.DemanderHistoriquePuceAsync());

        using var serveur = new NamedPipeServerStream("ChifaPipe_Commandes", PipeDirection.In);
        // The wait is started before the request so that its connection can complete; the request
        // writes a single line.
        var connexion = serveur.WaitForConnectionAsync();
        Assert.True(await ChifaListenerService.DemanderHistoriquePuceAsync());
        await connexion;
        using var lecteur = new StreamReader(serveur);
        Assert.Equal("LIRE_HISTORIQUE_PUCE", await lecteur.ReadLineAsync());
    }
}
