using System;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

/// <summary>Contact client pour un traitement chronique identifié.</summary>
public sealed record ContactChronique(
    string Issue,
    string? Note,
    DateTime Date,
    DateTime FinTraitement,
    string? Auteur)
{
    /// <summary>Libellé face client de l'issue.</summary>
    public string Libelle => SuiviChronique.LibelleIssue(Issue);

    /// <summary>Ligne d'en-tête : date · libellé · auteur.</summary>
    public string Entete =>
        string.IsNullOrWhiteSpace(Auteur)
            ? $"{Date:dd/MM/yyyy HH:mm} · {Libelle}"
            : $"{Date:dd/MM/yyyy HH:mm} · {Libelle} · {Auteur}";

    /// <summary>Vrai si une note a été saisie.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}
