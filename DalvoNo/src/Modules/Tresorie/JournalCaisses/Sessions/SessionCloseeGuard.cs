using System.Windows;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

/// <summary>
/// Traduit le refus de la base d'enregistrer sur une session clôturée (SQLSTATE 23001) en
/// message lisible et resynchronise la session partagée.
/// </summary>
public static class SessionCloseeGuard
{
    /// <summary>Vrai si l'exception est le refus d'enregistrer sur une session clôturée.</summary>
    public static bool EstRefusSessionCloturee(Exception ex, out string? message)
    {
        message = null;

        // The error is caught when raised directly or wrapped once in a DbUpdateException, as EF
        // Core reports save failures.
        var pg = ex as PostgresException ?? (ex as DbUpdateException)?.InnerException as PostgresException;
        // Every 23001 is treated as the closed-session refusal, whatever triggered it.
        if (pg == null || pg.SqlState != "23001")
            return false;

        // The server's text is preferred. The fixed message applies only when that text is blank.
        message = string.IsNullOrWhiteSpace(pg.MessageText)
            ? "La session de caisse est clôturée : l'enregistrement ne peut pas y être rattaché."
            : pg.MessageText;
        return true;
    }

    /// <summary>
    /// Vérifie l'exception et, le cas échéant, informe l'utilisateur puis resynchronise la
    /// session partagée.
    /// </summary>
    public static void Avertir(Exception ex)
    {
        if (!EstRefusSessionCloturee(ex, out var message))
            return;

        // Invoke blocks until the user dismisses the box. Without an Application nothing is shown,
        // but the refresh still runs.
        Application.Current?.Dispatcher.Invoke(() =>
            System.Windows.MessageBox.Show(
                message, "Caisse clôturée",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning));

        SessionViewModel.Current?.RafraichirSessionPartagee();
    }
}
