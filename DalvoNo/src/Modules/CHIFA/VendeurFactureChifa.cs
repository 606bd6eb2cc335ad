using DalvoNo.Models;
using System;
using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Mémorise, par N° de facture Chifa, le vendeur à appliquer aux lignes de vente de cette
/// facture. Seules les <see cref="Capacite"/> factures les plus récentes sont retenues.
/// </summary>
public sealed class VendeurFactureChifa
{
    /// <summary>
    /// Once a 33rd distinct invoice is stored, the oldest one is evicted.
    /// </summary>
    private const int Capacite = 32;

    // Ordinal : le N° de facture Chifa est numérique, aucune culture à consulter.
    private readonly Dictionary<string, int?> _parFacture =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order of the keys, used only for eviction; it holds the same keys as _parFacture.
    /// </summary>
    private readonly Queue<string> _ordre = new();

    /// <summary>Retient le vendeur (<see langword="null"/> = sans employé) pour
    /// les lignes de cette facture.</summary>
    public void Retenir(string? numeroFacture, int? employeId)
    {
        var cle = Cle(numeroFacture);
        if (cle is null) return;

        // Only a new key is queued. Updating a known invoice neither refreshes its place nor
        // creates a duplicate in the queue.
        if (!_parFacture.ContainsKey(cle))
        {
            _ordre.Enqueue(cle);
            while (_ordre.Count > Capacite)
                _parFacture.Remove(_ordre.Dequeue());
        }
        // A null employee is stored as a real entry, so Trouver returns true with a null vendor.
        _parFacture[cle] = employeId;
    }

    /// <summary>Le vendeur retenu pour ce N° de facture, s'il y en a un.</summary>
    public bool Trouver(string? numeroFacture, out int? employeId)
    {
        employeId = null;
        var cle = Cle(numeroFacture);
        return cle is not null && _parFacture.TryGetValue(cle, out employeId);
    }

    /// <summary>Applique le vendeur retenu à une ligne — SEULEMENT s'il y en a un. Dans les
    /// autres cas la ligne garde son vendeur existant : on n'efface jamais ce qui a été
    /// saisi.</summary>
    public bool Appliquer(IEmployeTracable? vente, string? numeroFacture)
    {
        // Lookup misses leave the line untouched; a stored null does clear EmployeSetId.
        if (vente is null || !Trouver(numeroFacture, out var employeId)) return false;

        vente.EmployeSetId = employeId;
        // La navigation est plus prioritaire que la clé étrangère : si la ligne pointait déjà
        // un autre vendeur chargé, on la détache.
        if (vente is SortieBase sb && sb.EmployeSet is not null && sb.EmployeSet.Id != employeId)
            sb.EmployeSet = null;
        // Returns true even when the applied vendor is null.
        return true;
    }

    // --- Interne : N° de facture normalisé, sans zéros de tête ("000" → "0").
    internal static string? Cle(string? numeroFacture)
    {
        var valeur = numeroFacture?.Trim();
        if (string.IsNullOrEmpty(valeur)) return null;

        // "00123" and "123" map to the same key; "000" becomes "0" rather than empty.
        var sansZeros = valeur.TrimStart('0');
        return sansZeros.Length == 0 ? "0" : sansZeros;
    }
}
