/*
 * Builds a regulatory follow-up sheet from a saved deadline with
 * DocumentsReglementaires.ConstruireAsync and renders it to PDF bytes with FichePdf.Construire.
 * The text is then extracted with the external pdftotext tool and checked. The test needs
 * pdftotext to be reachable as a process, and the temporary PDF is deleted whatever the extraction
 * does.
 */
using System.Diagnostics;
using DalvoNo.Models;
using DalvoNo.Modules.Taches.Reglementation;
using DalvoNo.Modules.Taches.Reglementation.Documents;

namespace People.Tests;

/// <summary>Regulatory sheets: the sheet of a deadline is built from the database and written as a PDF, read back with pdftotext.</summary>
public class FichesReglementairesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public FichesReglementairesTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task La_fiche_de_suivi_porte_l_officine_et_l_echeance_enregistree()
    {
        await using (var ctx = _db.Contexte())
        {
            // Code is the key later passed to ConstruireAsync. A period of 6 months is expected to
            // print as the semester label asserted below.
            ctx.Add(new EcheanceReglementaireSet
            {
                Code = "deratisation", Libelle = "Dératisation des locaux", Categorie = "Hygiène", Mode = EcheancesReglementaires.ModeEcheance,
                Reference = "Arrêté 2019-12", PeriodiciteMois = 6, DerniereRealisation = new DateTime(2026, 6, 3), ProchaineEcheance = new DateTime(2026, 12, 3),
                Destinataire = "equipe", PreuveExigee = PreuvesTache.Aucune, CreeLe = DateTime.Now, ModifieLe = DateTime.Now,
            });
            await ctx.SaveChangesAsync();
        }

        // The context factory is passed rather than a context, so the builder opens its own. The
        // date given becomes the last part of NomFichier.
        var fiche = await DocumentsReglementaires.ConstruireAsync("deratisation", _db.Contexte, new DateTime(2026, 12, 14));
        var fichier = Path.Combine(Path.GetTempPath(), "fiche-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(fichier, FichePdf.Construire(fiche, "Pharmacie du Centre", new DateTime(2026, 12, 14, 9, 30, 0)));
        string texte;
        try
        {
            // -raw keeps text in content-stream order and the trailing "-" sends it to standard
            // output. Output is read to the end before WaitForExit so a full pipe cannot stall the
            // child process.
            var run = Process.Start(new ProcessStartInfo("pdftotext", $"-raw \"{fichier}\" -") { RedirectStandardOutput = true })!;
            texte = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
        }
        finally { File.Delete(fichier); }

        Assert.Equal("Suivi-deratisation-2026-12-14", fiche.NomFichier);
        // Both the last and the next completion dates appear as day/month/year in the extracted
        // text, next to the label derived from the 6-month period.
        foreach (var attendu in new[] { "Fiche de suivi des interventions", "Pharmacie du Centre · 14/12/2026 09:30",
                     "Dératisation des locaux", "Semestrielle", "03/06/2026", "03/12/2026", "Référence : Arrêté 2019-12" })
            Assert.Contains(attendu, texte);
    }
}
