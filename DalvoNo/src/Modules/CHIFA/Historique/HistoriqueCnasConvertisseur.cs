using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Convertit les délivrances que la CNAS enregistre pour un assuré en entrées de l'historique
/// unifié, dans la même liste que les factures locales.
///
/// Une délivrance déjà facturée localement, avec le même code CNAS et le même jour de
/// délivrance, n'y figure pas deux fois : c'est la base de l'officine qui l'emporte.
/// </summary>
public static partial class HistoriqueCnasConvertisseur
{
    /// <param name="lignes">Les lignes d'historique renvoyées par la CNAS.</param>
    /// <param name="empreintesLocales">Les délivrances déjà présentes dans la base CHIFA de l'officine.</param>
    /// <param name="specialites">Code spécialité CNAS vers libellé.</param>
    /// <param name="fiches">Fiches officine indexées par code CNAS, pour donner désignation et DCI.</param>
    public static List<HistoriqueVenteEntry> Convertir(
        IEnumerable<LigneHistoriqueCnas> lignes,
        IEnumerable<EmpreinteDelivrance> empreintesLocales,
        IReadOnlyDictionary<string, string>? specialites = null,
        IReadOnlyDictionary<string, FicheMedicament>? fiches = null)
    {
        var resultat = new List<HistoriqueVenteEntry>();
        if (lignes is null)
            return resultat;

        // Plusieurs délivrances locales peuvent porter le même code le même jour de délivrance :
        // chacune n'écarte qu'une seule ligne CNAS.
        var locales = CompterEmpreintes(empreintesLocales);

        var retenues = new List<(LigneHistoriqueCnas Ligne, string Code, DateTime? Delivrance, DateTime? Soin)>();
        foreach (var ligne in lignes)
        {
            // A line with no code cannot be matched or named, so it is dropped entirely.
            var code = ligne?.NumEnr?.Trim();
            if (string.IsNullOrEmpty(code))
                continue;

            // Delivery date comes from DateFact; an unparsable value leaves it null, and such a
            // line is never matched against local sales, so it is always kept.
            var delivrance = ParseDate(ligne!.DateFact);
            var soin = ParseDate(ligne.DateSoin);

            if (delivrance is { } jour)
            {
                var empreinte = new EmpreinteDelivrance(code, jour.Date);
                // The dictionary key is a record-like value; a local fingerprint is consumed once
                // per match, so two local sales of code X on a day hide at most two CNAS lines,
                // and a third is kept.
                if (locales.TryGetValue(empreinte, out var reste) && reste > 0)
                {
                    // Déjà facturée localement avec le même code et le même jour : les comptes de
                    // l'appelant sont basés sur ces ventes locales, il ne faut pas les compter deux fois.
                    locales[empreinte] = reste - 1;
                    continue;
                }
            }

            retenues.Add((ligne, code, delivrance, soin));
        }

        // Même jour de délivrance, même jour de soin et même spécialité prescriptrice : une seule entrée.
        var groupes = retenues.GroupBy(r => (
            Soin: r.Soin,
            r.Delivrance,
            Sp: (r.Ligne.Sp ?? string.Empty).Trim()));

        foreach (var groupe in groupes)
        {
            var lignesGroupe = groupe
                .Select(r => ConvertirLigne(r.Ligne, r.Code, fiches, r.Delivrance ?? r.Soin))
                .OrderBy(x => x.Produit)
                .ToList();

            resultat.Add(new HistoriqueVenteEntry
            {
                Cle = $"cnas:{Jour(groupe.Key.Delivrance)}:{Jour(groupe.Key.Soin)}:{groupe.Key.Sp}",
                Date = groupe.Key.Delivrance ?? groupe.Key.Soin ?? default,
                DateSoin = groupe.Key.Soin,
                DepuisCnas = true,
                Prescripteur = LibelleSpecialite(groupe.Key.Sp, specialites),
                Lignes = lignesGroupe
                // Pas de total : la CNAS ne donne aucun montant sur ses délivrances, et calculer
                // une valeur fictive ferait croire à un montant connu.
            });
        }

        // Newest first across all groups; order within a group is by product name.
        return resultat
            .OrderByDescending(e => e.Date)
            .ToList();
    }

    private static Dictionary<EmpreinteDelivrance, int> CompterEmpreintes(IEnumerable<EmpreinteDelivrance>? empreintes)
    {
        var compte = new Dictionary<EmpreinteDelivrance, int>();
        foreach (var e in empreintes ?? [])
        {
            // Codes are trimmed and days truncated here, as on the CNAS side, so "123 " at 14:30
            // matches "123" at midnight.
            var normalisee = new EmpreinteDelivrance((e.CodeCnas ?? string.Empty).Trim(), e.Jour.Date);
            // A fingerprint with an empty code could never match a kept CNAS line, which always
            // has a code.
            if (normalisee.CodeCnas.Length == 0)
                continue;
            compte[normalisee] = compte.TryGetValue(normalisee, out var n) ? n + 1 : 1;
        }
        return compte;
    }

    private static HistoriqueLigneEntry ConvertirLigne(
        LigneHistoriqueCnas l,
        string code,
        IReadOnlyDictionary<string, FicheMedicament>? fiches,
        DateTime? date)
    {
        var fiche = default(FicheMedicament);
        // Without a matching card, the product shows as "Code CNAS" plus the code, with no DCI.
        var trouvee = fiches is not null && fiches.TryGetValue(code, out fiche);

        return new HistoriqueLigneEntry
        {
            CleProduit = code,
            CodeCnas = code,
            Produit = trouvee && !string.IsNullOrWhiteSpace(fiche.Designation)
                ? fiche.Designation
                : "Code CNAS " + code,
            Dci = trouvee ? fiche.Dci : null,
            Qte = ParseDecimal(l.Qte),
            Duree = (int)System.Math.Round(ParseDecimal(l.Duree)),
            DateDelivrance = date,
            // La CNAS ne donne aucun montant.
            MontantsConnus = false,
            Rembourse = true,
        };
    }

    /// <summary>
    /// Le libellé de la spécialité ; à défaut, le code brut, qui reste meilleur qu'une case vide.
    /// </summary>
    private static string? LibelleSpecialite(string code, IReadOnlyDictionary<string, string>? specialites)
    {
        // A blank specialty leaves the prescriber empty rather than showing a bare code.
        if (string.IsNullOrWhiteSpace(code))
            return null;
        var normalise = code.Trim();
        return specialites is not null && specialites.TryGetValue(normalise, out var libelle) && !string.IsNullOrWhiteSpace(libelle)
            ? libelle.Trim()
            : normalise;
    }

    /// <summary>
    /// Invariant-safe day format so keys stay stable whatever the culture; null gives an empty
    /// segment.
    /// </summary>
    private static string Jour(DateTime? d) => d?.ToString("yyyy-MM-dd") ?? string.Empty;

    /// <summary>Les valeurs CNAS arrivent avec une virgule décimale.</summary>
    internal static decimal ParseDecimal(string? brute)
    {
        var propre = brute?.Trim();
        if (string.IsNullOrEmpty(propre))
            return 0m;
        // Comma replaced before parsing with the invariant culture, so "2,5" reads as 2.5;
        // anything unreadable gives 0 rather than failing.
        propre = propre.Replace(',', '.');
        return decimal.TryParse(propre, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }
}
