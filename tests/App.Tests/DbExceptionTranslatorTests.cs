/*
 * Checks how DbExceptionTranslator titles and classifies failures. Each PostgresException is the
 * inner exception of an InvalidOperationException, so the translator is expected to reach the SQL
 * state through the wrapper.
 */
using DalvoNo.Modules.Core.Exceptions;
using Npgsql;

namespace App.Tests;

public class DbExceptionTranslatorTests
{
    /// <summary>
    /// Wraps a PostgresException carrying the given SQLSTATE and message inside an outer exception.
    /// </summary>
    private static Exception Enveloppe(string sqlState, string message = "refus")
        => new InvalidOperationException("échec", new PostgresException(message, "ERROR", "ERROR", sqlState));

    [Fact]
    public void Un_refus_de_declencheur_est_une_regle_metier_montree_telle_quelle()
    {
        var ex = Enveloppe(PostgresErrorCodes.RaiseException, "Stock insuffisant pour ce lot");

        var (titre, message) = DbExceptionTranslator.Translate(ex);

        Assert.Equal("Opération refusée", titre);
        Assert.Equal("Stock insuffisant pour ce lot", message);
        Assert.True(DbExceptionTranslator.IsBusinessRule(ex));
        Assert.False(DbExceptionTranslator.EstPanneTransitoire(ex));
    }

    [Fact]
    public void Un_doublon_est_une_regle_metier()
    {
        var ex = Enveloppe(PostgresErrorCodes.UniqueViolation);

        Assert.Equal("Doublon", DbExceptionTranslator.Translate(ex).Titre);
        Assert.True(DbExceptionTranslator.IsBusinessRule(ex));
    }

    [Fact]
    public void Un_arret_du_serveur_est_une_panne_transitoire()
    {
        // AdminShutdown is the case expected to count as a transient outage rather than a business
        // rule.
        var ex = Enveloppe(PostgresErrorCodes.AdminShutdown);

        Assert.True(DbExceptionTranslator.EstPanneTransitoire(ex));
        Assert.False(DbExceptionTranslator.IsBusinessRule(ex));
        Assert.Equal("Base de données indisponible", DbExceptionTranslator.Translate(ex).Titre);
    }

    [Fact]
    public void Une_autre_erreur_garde_son_message_d_origine()
    {
        // There is no database error at all: the title falls back to Erreur, and the message is
        // expected to be the inner one, cause, not the outer dehors.
        var ex = new InvalidOperationException("dehors", new ArgumentException("cause"));

        var traduction = DbExceptionTranslator.Translate(ex);

        Assert.Equal("Erreur", traduction.Titre);
        Assert.Equal("cause", traduction.UserMessage);
        Assert.False(DbExceptionTranslator.IsBusinessRule(ex));
    }
}
