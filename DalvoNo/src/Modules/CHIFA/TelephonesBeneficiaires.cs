using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Création de dossier CHIFA officine : téléphones des bénéficiaires, lus dans les fiches
/// clients locales (« ClientSet »). La carte lue ne porte pas le téléphone.
///
/// <para>On ne couvre que les bénéficiaires déjà présents en local avec un téléphone
/// renseigné. Un bénéficiaire absent de la base reste sans téléphone : rien n'est
/// redemandé ailleurs.</para>
/// </summary>
public static class TelephonesBeneficiaires
{
    /// <summary>Clé d'aiguillage (NSS assuré, rang AD du bénéficiaire).</summary>
    public static string Cle(string? numAssure, string? rangAd)
        => string.Concat((numAssure ?? "").Trim(), "|", (rangAd ?? "").Trim());

    /// <summary>
    /// Résout (NSS, rang) → téléphone. Fiche du rang exact d'abord ; à défaut, la fiche
    /// du porteur (rang 00), sinon la première fiche du NSS avec téléphone (fiches
    /// actives d'abord) — une seule requête IN par lot.
    /// </summary>
    public static async Task<Dictionary<string, TelephoneBeneficiaire>> ResoudreAsync(
        Func<DbContext> dbLocaleFactory,
        IEnumerable<(string? NumAssure, string? Rang)>? beneficiaires,
        CancellationToken ct = default)
    {
        // Every failure path below returns this dictionary, so callers always get a map, possibly
        // empty, and never null.
        var resultat = new Dictionary<string, TelephoneBeneficiaire>();
        if (dbLocaleFactory is null || beneficiaires is null) return resultat;

        // Entries without a NSS are dropped and duplicate (NSS, rank) pairs collapse, so each key
        // is written at most once.
        var demandes = beneficiaires
            .Where(b => !string.IsNullOrWhiteSpace(b.NumAssure))
            .Select(b => (Nss: b.NumAssure!.Trim(), Rang: (b.Rang ?? "").Trim()))
            .Distinct()
            .ToList();
        // Nothing to look up: skip opening a context.
        if (demandes.Count == 0) return resultat;

        // One IN query for the whole batch; several ranks of the same NSS share one NSS in the
        // list.
        var nssCherches = demandes.Select(d => d.Nss).Distinct().ToList();

        try
        {
            // The context belongs to this call and is disposed at the end of the try, including on
            // errors.
            using var db = dbLocaleFactory();

            // Projection minimale (NSS/Rang/Telephone/Actif).
            var rangees = await db.Set<ClientSet>()
                .AsNoTracking()
                .Where(c => c.NSS != null
                         && nssCherches.Contains(c.NSS)
                         && c.Telephone != null
                         && c.Telephone != "")
                .Select(c => new { c.NSS, c.Rang, c.Telephone, c.Actif })
                .ToListAsync(ct);

            // Index par NSS : les fiches portant un téléphone, porteur (actif) d'abord.
            var parNss = rangees
                .Where(c => !string.IsNullOrWhiteSpace(c.Telephone))
                .GroupBy(c => c.NSS!.Trim())
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(c => c.Actif).ToList());

            foreach (var (nss, rang) in demandes)
            {
                // No usable record for this NSS: the key stays absent, which callers read as "no
                // phone".
                if (!parNss.TryGetValue(nss, out var fiches)) continue;

                // Bénéficiaire du rang exact, sinon porteur
                // (rang 00), sinon première fiche avec téléphone.
                var exact = fiches.FirstOrDefault(
                    c => (c.Rang ?? "").Trim() == rang);
                // An exact-rank match is the beneficiary's own number, so it is flagged
                // DeLaFamille false.
                if (exact is not null)
                {
                    resultat[Cle(nss, rang)] = new TelephoneBeneficiaire(
                        exact.Telephone!.Trim(), DeLaFamille: false);
                    continue;
                }

                // fiches is never empty, since every group has at least one record. With rank "03"
                // asked and only "00" and "01" present, "00" is used and flagged DeLaFamille
                // true.
                var porteur = fiches.FirstOrDefault(c => (c.Rang ?? "").Trim() == "00")
                            ?? fiches[0];
                resultat[Cle(nss, rang)] = new TelephoneBeneficiaire(
                    porteur.Telephone!.Trim(), DeLaFamille: true);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach the caller; only read errors are swallowed.
            throw;
        }
        catch
        {
            // Aucune erreur de lecture (schéma absent, PG injoignable) ne doit empêcher
            // la finalisation du dossier — on renvoie tout ce qui a pu être résolu
            // (éventuellement rien).
        }

        // On a mid-loop failure this holds the keys resolved before the error.
        return resultat;
    }
}
