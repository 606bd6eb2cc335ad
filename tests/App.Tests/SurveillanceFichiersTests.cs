/*
 * Feeds SurveillanceFichiers synthetic file events under a fixed clock and counts the
 * AttaqueDetectee verdicts. One test sends renames to a suspicious extension until
 * ReglesDetection's burst threshold is reached. The other checks that a write announced beforehand
 * on a bait file is ignored only for a limited time.
 */
using DalvoNo.Infrastructure.Detection;

namespace App.Tests;

public class SurveillanceFichiersTests
{
    private static readonly DateTime T0 = new(2026, 3, 5, 14, 0, 0);

    [Fact]
    public void Une_rafale_de_renommages_en_extension_de_rancongiciel_est_une_attaque()
    {
        var regles = new ReglesDetection();
        using var surveillance = new SurveillanceFichiers([], regles, () => T0);
        var verdicts = new List<VerdictDetection>();
        surveillance.AttaqueDetectee += (v, _) => verdicts.Add(v);

        // SeuilRafale − 1 renames, one per second, stay below the threshold, so no verdict is
        // raised yet.
        for (int i = 0; i < regles.SeuilRafale - 1; i++)
            surveillance.Signaler(EvenementFichier.Renomme(T0.AddSeconds(i), $"/docs/f{i}.docx", $"/docs/f{i}.docx.lockbit"));
        Assert.Empty(verdicts);

        // The threshold-th rename, still within 30 seconds of the first, raises exactly one
        // verdict counting all of them.
        surveillance.Signaler(EvenementFichier.Renomme(T0.AddSeconds(30), "/docs/z.docx", "/docs/z.docx.lockbit"));

        Assert.Single(verdicts);
        Assert.True(verdicts[0].Attaque);
        Assert.Equal(regles.SeuilRafale, verdicts[0].RenommagesSuspects);
    }

    [Fact]
    public void Une_ecriture_annoncee_sur_un_appat_n_est_pas_un_signe()
    {
        const string appat = "/docs/_ne_pas_ouvrir.docx";
        var regles = new ReglesDetection { Appats = new HashSet<string>([appat], StringComparer.OrdinalIgnoreCase) };
        using var surveillance = new SurveillanceFichiers([], regles, () => T0);
        var attaques = 0;
        surveillance.AttaqueDetectee += (_, _) => attaques++;

        surveillance.AnnoncerEcriture(appat);
        // One second after the announcement the write falls inside the announced window and is not
        // counted.
        surveillance.Signaler(EvenementFichier.Modifie(T0.AddSeconds(1), appat));
        Assert.Equal(0, attaques);

        // Passé le délai de l'annonce, la même écriture trahit une attaque.
        surveillance.Signaler(EvenementFichier.Modifie(T0.AddMinutes(1), appat));
        Assert.Equal(1, attaques);
    }
}
