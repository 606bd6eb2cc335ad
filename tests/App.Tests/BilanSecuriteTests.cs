/*
 * Grades a fixed set of workstation facts with BilanSecurite.Evaluer and checks the exact order of
 * the non-Ok findings and the overall level. It then checks that the same facts, seen as a client
 * workstation, lose the server-only checks.
 */
using DalvoNo.Modules.Configurations.Securite;

namespace App.Tests;

/// <summary>Workstation security check: the collected facts are graded, problems first.</summary>
public class BilanSecuriteTests
{
    /// <summary>
    /// A fixed clock makes the ages below exact: signatures are 40 days old, the last update 10
    /// days, the database backup 4 days and the off-site copy 1 day.
    /// </summary>
    private static readonly DateTime Maintenant = new(2026, 12, 14, 10, 0, 0);

    /// <summary>
    /// Server baseline in which most checks pass; the test expects the 40-day-old signatures and
    /// the disabled Public firewall profile to be Critique.
    /// </summary>
    private static EtatSecuritePoste Serveur() => new()
    {
        DefenderActif = true, DefenderTempsReel = true, DefenderSignatures = Maintenant.AddDays(-40), AccesControleDossiers = 2,
        ProfilsPareFeuDesactives = ["Public"], WindowsBuild = 19045, DerniereMiseAJour = Maintenant.AddDays(-10),
        UacActif = true, UtilisateurAdministrateur = false, BureauADistanceActif = false, Smb1Actif = false,
        AssistanceSoldaVo = true, OutilsPriseEnMain = ["RustDesk"],
        DossierSauvegarde = "/sauvegardes", DossierSauvegardeExiste = true, TacheSauvegardeInstallee = true, WorkerSauvegardeProtege = true,
        Sauvegardes = [new DerniereSauvegarde { Base = "Dalvono", Libelle = "de la base", DerniereLe = Maintenant.AddDays(-4) }],
        DerniereCopieHorsSite = Maintenant.AddDays(-1), BaseSansMotDePasseDistant = false, BaseOuverteATous = false,
        DetectionActive = true, DetectionAppatsAttendus = 5, DetectionAppatsEnPlace = 5,
    };

    /// <summary>
    /// Keeps only the findings that are not Ok, as Code:Niveau strings in Evaluer's order, so one
    /// assertion checks both the grading and the sorting.
    /// </summary>
    private static string[] Problemes(List<ControleSecurite> c) =>
        c.Where(x => x.Niveau != NiveauSecurite.Ok).Select(x => $"{x.Code}:{x.Niveau}").ToArray();

    [Fact]
    public void Les_constats_sont_notes_les_plus_graves_en_tete_et_le_poste_client_renvoie_au_serveur()
    {
        var serveur = BilanSecurite.Evaluer(Serveur(), Maintenant);
        Assert.Equal(["antivirus-signatures:Critique", "pare-feu:Critique", "anti-rancongiciel:Attention",
            "sauvegarde-dalvono:Attention", "windows-version:Attention"], Problemes(serveur));
        Assert.Contains(serveur, c => c.Code == "base-acces" && c.Niveau == NiveauSecurite.Ok);
        // With at least one Critique finding, the overall level is expected to be Critique.
        Assert.Equal(NiveauSecurite.Critique, BilanSecurite.NiveauGlobal(serveur));

        // Same facts as a client with a third-party antivirus and no disabled firewall profile;
        // the firewall and signature problems are expected to disappear and only a version warning
        // and a backup note to remain.
        var etat = Serveur();
        etat.EstPosteClient = true;
        etat.AntivirusTiers = ["ESET"];
        etat.ProfilsPareFeuDesactives = [];
        var client = BilanSecurite.Evaluer(etat, Maintenant);
        Assert.Equal(["windows-version:Attention", "sauvegarde:Info"], Problemes(client));
        Assert.Equal("ESET actif.", client.Single(c => c.Code == "antivirus").Constat);
        Assert.DoesNotContain(client, c => c.Code is "base-acces" or "detection-rancongiciel" or "antivirus-signatures");
    }
}
