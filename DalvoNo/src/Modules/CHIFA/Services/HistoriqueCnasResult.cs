/*
 * Carries the result of the CNAS history rescue in three cases: success with rows, success with no
 * rows (Vide), or failure with a message. Lignes is never null, because Ok replaces null with an
 * empty array and the property defaults to an empty array.
 */
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Résultat du service de sauvetage de l'historique CNAS.
/// <c>Success</c> avec lignes = véritables entêtes ; <c>Message</c> renseigné avec Success=false
/// = erreur explicite (l'appelant affiche en rouge).
/// <c>Vide</c> (Success sans lignes) = « aucun fichier à sauver ».
/// </summary>
public sealed class HistoriqueCnasResult
{
    /// <summary>Sauvetage réussi — véritables entêtes.</summary>
    public static HistoriqueCnasResult Ok(IReadOnlyList<LigneHistoriqueCnas> lignes)
        => new() { Success = true, Lignes = lignes ?? Array.Empty<LigneHistoriqueCnas>() };

    /// <summary>Échec explicite — message affiché en rouge.</summary>
    public static HistoriqueCnasResult Fail(string msg)
        => new() { Success = false, Message = msg };

    public bool Success { get; init; }
    public string? Message { get; init; }
    /// <summary>Succès sans aucune ligne = « aucun fichier à sauver ».</summary>
    public bool Vide => Success && Lignes.Count == 0;
    public IReadOnlyList<LigneHistoriqueCnas> Lignes { get; init; } = Array.Empty<LigneHistoriqueCnas>();
}
