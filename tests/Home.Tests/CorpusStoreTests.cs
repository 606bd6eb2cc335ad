/*
 * Checks that the assistant corpus is available, ranks the cash-opening procedure first for a
 * plain question, maps a screen key to its view, and returns nothing for a question made only of
 * filler words.
 */
using DalvoNo.Modules.Assistant.Corpus;
using Xunit;

namespace Home.Tests;

/// <summary>Assistant : le corpus livré dans docs/assistant répond aux questions « comment faire ».</summary>
public class CorpusStoreTests
{
    [Fact]
    public void Rechercher_trouve_la_procedure_d_ouverture_de_caisse()
    {
        var corpus = new CorpusStore();

        Assert.True(corpus.EstDisponible);
        var trouvees = corpus.Rechercher("ouvrir la caisse le matin");

        Assert.Equal("HT-TRE-001", trouvees[0].Id);
        Assert.Equal("SessionJournalView", corpus.Ecran("tresorerie.caisses")?.Vue);
    }

    [Fact]
    public void Rechercher_sans_mot_utile_ne_rend_rien()
    {
        Assert.Empty(new CorpusStore().Rechercher("comment faire"));
    }
}
