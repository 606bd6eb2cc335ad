/*
 * Checks DatesLisibles, which turns dates into French wording relative to today. Relative names
 * the near days and falls back to a date pattern. RelativeAvecArticle adds a preposition or
 * article that agrees with that wording. Echeance tells how many days remain before a due date, or
 * how late it is. Absent dates of every kind render as the Absente dash.
 */
using System.Globalization;
using DalvoNo.Core.UI.Dates;

namespace CoreUI.Tests;

public class DatesLisiblesTests
{
    /// <summary>
    /// A fixed French culture keeps the expected wording independent of the machine's own culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Offsets from DateTime.Today give dates at midnight, so only the day difference drives the
    /// wording.
    /// </summary>
    private static DateTime Jour(int decalage) => DateTime.Today.AddDays(decalage);

    [Fact]
    public void Relative_NamesTheNearDays_AndUsesThePatternBeyondThreeDays()
    {
        Assert.Equal("aujourd'hui", DatesLisibles.Relative(Jour(0), culture: Fr));
        Assert.Equal("demain", DatesLisibles.Relative(Jour(1), culture: Fr));
        Assert.Equal("hier", DatesLisibles.Relative(Jour(-1), culture: Fr));
        Assert.Equal("dans 3 jours", DatesLisibles.Relative(Jour(3), culture: Fr));
        Assert.Equal("il y a 2 jours", DatesLisibles.Relative(Jour(-2), culture: Fr));
        // Four days away is beyond the named range, so the default dd/MM/yyyy pattern is used.
        Assert.Equal(Jour(4).ToString("dd/MM/yyyy", Fr), DatesLisibles.Relative(Jour(4), culture: Fr));
        // A pattern holding HH appends the time to the relative word: 14.5 hours gives 14:30.
        Assert.Equal("hier 14:30", DatesLisibles.Relative(Jour(-1).AddHours(14.5), "dd/MM/yyyy HH:mm", Fr));
        // "HH" inside quotes is literal text, not an hour.
        Assert.Equal("demain", DatesLisibles.Relative(Jour(1), "dd 'HH'", Fr));
    }

    [Fact]
    public void AbsentDates_ShowTheDash()
    {
        Assert.Equal(DatesLisibles.Absente, DatesLisibles.Relative(null));
        // 1 January 1900 counts as absent, like null and DateTime.MinValue.
        Assert.Equal(DatesLisibles.Absente, DatesLisibles.Echeance(new DateTime(1900, 1, 1)));
        Assert.Equal(DatesLisibles.Absente, DatesLisibles.RelativeAvecArticle(DateTime.MinValue));
    }

    [Fact]
    public void RelativeAvecArticle_ContractsDu_AndDropsLeBeforeARelativeWord()
    {
        // du before a word starting with a vowel is elided to d'.
        Assert.Equal("d'aujourd'hui", DatesLisibles.RelativeAvecArticle(Jour(0), "du", culture: Fr));
        Assert.Equal("d'il y a 2 jours", DatesLisibles.RelativeAvecArticle(Jour(-2), "du", culture: Fr));
        Assert.Equal("de demain", DatesLisibles.RelativeAvecArticle(Jour(1), "du", culture: Fr));
        // With the default article, le is dropped before a relative word but kept before a plain
        // date.
        Assert.Equal("demain", DatesLisibles.RelativeAvecArticle(Jour(1), culture: Fr));
        Assert.Equal("le " + Jour(10).ToString("dd/MM/yyyy", Fr), DatesLisibles.RelativeAvecArticle(Jour(10), culture: Fr));
    }

    [Fact]
    public void Echeance_CountsDaysLeftOrLate_UpToTwentyDays()
    {
        Assert.Equal("échoit aujourd'hui", DatesLisibles.Echeance(Jour(0), culture: Fr));
        // One day left uses the singular journée.
        Assert.Equal("reste 1 journée", DatesLisibles.Echeance(Jour(1), culture: Fr));
        Assert.Equal("reste 20 jours", DatesLisibles.Echeance(Jour(20), culture: Fr));
        // Beyond 20 days the plain date is shown instead of a count.
        Assert.Equal(Jour(21).ToString("dd/MM/yyyy", Fr), DatesLisibles.Echeance(Jour(21), culture: Fr));
        // A delay of one day elides de to d'. Late counts are not capped at 20, as -45 shows.
        Assert.Equal("en retard d'1 jour", DatesLisibles.Echeance(Jour(-1), culture: Fr));
        Assert.Equal("en retard de 45 jours", DatesLisibles.Echeance(Jour(-45), culture: Fr));
    }
}
