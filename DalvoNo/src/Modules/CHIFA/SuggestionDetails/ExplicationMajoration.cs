using System;
using System.Linq;
using System.Collections.Generic;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA.SuggestionDetails;

/// <summary>
/// Traduit un résultat de simulation en phrases compréhensibles (pharmacien + auditeur).
///
/// Le présent fichier RELIT le résultat de la simulation ; il est pur et sans WPF, donc testable.
///
/// Règle rappelée à l'utilisateur parce que c'est le point qui semble paradoxal : les enveloppes NE s'additionnent
/// PAS. La CNAS ne paie que la plus forte des trois hypothèses possibles.
/// </summary>
public static class ExplicationMajoration
{
    /// <summary>Phrase résumant l'enveloppe retenue (la plus forte des trois).</summary>
    public static string EnveloppeRetenue(SimulationResult? sim)
    {
        // Null yields an empty string so a binding with no simulation shows nothing.
        if (sim is null) return string.Empty;

        // TypeMajoration 1, 2 and 3 select substitution, reference tariff and local product; any
        // other value means no surcharge.
        return sim.TypeMajoration switch
        {
            1 =>
                $"La CNAS paie l'enveloppe SUBSTITUTION : {sim.EnveloppeSub:N2} DA. "
                + "C'est la plus forte des trois.",

            2 =>
                $"La CNAS paie l'enveloppe TARIF DE RÉFÉRENCE : {sim.EnveloppeType2:N2} DA "
                + $"({Pourcent(ChifaRates.TauxMajInfTr)} des montants remboursés). C'est la plus forte des trois.",

            3 =>
                $"La CNAS paie l'enveloppe PRODUIT LOCAL : {sim.EnveloppeLocal:N2} DA "
                + $"({Pourcent(ChifaRates.TauxMajLocal)} des montants remboursés des produits locaux). "
                + "C'est la plus forte des trois.",

            _ => "Aucune majoration sur cette ordonnance : ni substitution, ni prix sous le tarif de référence, ni produit local."
        };
    }

    /// <summary>Phrase par ligne : ce qu'elle apporte, et le cas échéant pourquoi elle ne paie rien.</summary>
    public static string Ligne(JustificationLigne? j, int typeRetenu)
    {
        // Marge is always shown; the other sentences are added only when they apply, so a line can
        // read as margin alone.
        if (j is null) return string.Empty;

        var phrases = new List<string> { $"Marge sur la vente : {j.MargeLigne:N2} DA." };

        if (j.MajSubLigne > 0m)
            phrases.Add($"Générique servi à la place du princeps : +{j.MajSubLigne:N2} DA "
                      + $"pour l'enveloppe substitution{Compte(typeRetenu == 1)}.");

        if (j.MajLocalLigne > 0m)
            phrases.Add($"Produit local : +{j.MajLocalLigne:N2} DA pour l'enveloppe produit local "
                      + $"({Pourcent(ChifaRates.TauxMajLocal)} des {j.MontantPS:N2} DA remboursés "
                      + $"par la caisse sur cette ligne){Compte(typeRetenu == 3)}.");

        // A line at or under the reference tariff never gets the blocking sentence; only
        // reimbursed lines above it do, since unreimbursed ones (MontantPS 0) do not count.
        if (j.IsInfTR)
            phrases.Add("Prix au plus égal au tarif de référence : cette ligne ne bloque pas l'enveloppe tarif de "
                      + $"référence{Compte(typeRetenu == 2)}.");
        else if (IsRembourse(j))
            phrases.Add("Prix SUPÉRIEUR au tarif de référence : à elle seule, cette ligne ferme l'enveloppe tarif de référence "
                      + "pour TOUTE l'ordonnance.");

        return string.Join(" ", phrases);
    }

    /// <summary>
    /// Leviers pour la suite : les lignes qui ferment l'enveloppe tarif de référence, puis le rappel contre-intuitif de la
    /// CNAS — ajouter une substitution ne rapporte rien si une enveloppe plus forte est déjà acquise.
    /// </summary>
    public static IReadOnlyList<string> Leviers(SimulationResult? sim)
    {
        var phrases = new List<string>();
        // No lines gives an empty list, not the reminder sentences.
        if (sim?.Lignes is not { Count: > 0 } lignes) return phrases;

        // ── La ligne qui fait mourir l'enveloppe tarif de référence ──────────────────────────────
        // Une seule ligne remboursée AU-DESSUS du tarif de référence suffit à fermer l'enveloppe tarif de référence pour toute
        // l'ordonnance.
        var bloquantes = lignes
            .Where(l => l.IsRembourse && !l.IsInfTR)
            .Select(l => l.LotChoisi?.Produit?.NomCommercial)
            .Where(nom => !string.IsNullOrWhiteSpace(nom))
            .Distinct()
            .ToList();

        if (bloquantes.Count > 0)
        {
            // Base payable du seul Type 2 : les montants payés par la caisse sur les médicaments remboursés.
            var base2 = lignes
                .Where(l => l.IsRembourse && (l.LotChoisi?.Produit as SPMedicament)?.IsMedicament == true)
                .Sum(l => l.MontantPS);
            // Example: with base2 of 1 000,00 DA and a rate of 0.075, the estimate is 75,00 DA,
            // rounded to cents.
            var gisementInfTR = Math.Round(base2 * ChifaRates.TauxMajInfTr, 2);

            var noms = string.Join(", ", bloquantes);
            var message = bloquantes.Count == 1
                ? $"« {noms} » dépasse son tarif de référence : tant que c'est le cas, l'enveloppe tarif de référence vaut "
                  + "ZÉRO pour toute l'ordonnance."
                : $"{bloquantes.Count} lignes dépassent leur tarif de référence ({noms}) : "
                  + "tant qu'il en reste une, l'enveloppe tarif de référence vaut ZÉRO pour toute l'ordonnance.";

            // The gain is worth mentioning only if it beats the envelope already paid, because the
            // CNAS pays the largest one and they do not add up.
            if (gisementInfTR > sim.MontantMajoration)
                message += $" Les servir au tarif de référence ou en dessous ouvrirait environ {gisementInfTR:N2} DA, "
                         + $"soit plus que les {sim.MontantMajoration:N2} DA actuellement payés.";
            else if (gisementInfTR > 0m)
                message += $" Elle vaudrait environ {gisementInfTR:N2} DA — moins que les {sim.MontantMajoration:N2} DA "
                         + "déjà acquis, donc sans effet ici.";

            phrases.Add(message);
        }
        else
        {
            phrases.Add("Aucune ligne ne dépasse son tarif de référence : rien ne bloque d'enveloppe sur cette ordonnance.");
        }

        // ── Le produit local paie le double ──────────────────────────────────────────────────────
        if (ChifaRates.TauxMajLocal > ChifaRates.TauxMajInfTr)
        {
            var lieEnveloppe = $"Un produit LOCAL rapporte {Pourcent(ChifaRates.TauxMajLocal)} des montants "
                             + $"remboursés, contre {Pourcent(ChifaRates.TauxMajInfTr)} pour le tarif de référence : "
                             + "sur la même ordonnance, servir local rapporte le double.";
            phrases.Add(sim.EnveloppeLocal > 0m
                ? lieEnveloppe + " C'est déjà le cas sur cette ordonnance."
                : lieEnveloppe + " Aucune ligne locale ici.");
        }

        phrases.Add("Rappel : la CNAS ne paie qu'UNE enveloppe, la plus forte. Une substitution ajoutée alors qu'une "
                  + "enveloppe plus forte est déjà acquise ne rapporte rien de plus au titre de la majoration.");

        return phrases;
    }

    #region Aides

    /// <summary>Taux exprimé en pourcentage propre : 0.3 -> "30 %", 0.075 -> "7,5 %".</summary>
    private static string Pourcent(decimal fraction)
        => (fraction * 100m).ToString("0.##") + " %";

    private static string Compte(bool retenue)
        => retenue ? " — c'est celle qui est payée" : ", qui n'est pas celle retenue ici";

    /// <summary>
    /// A line counts as reimbursed when the fund pays something on it; zero or negative MontantPS
    /// counts as not reimbursed.
    /// </summary>
    private static bool IsRembourse(this JustificationLigne j) => j.MontantPS > 0m;

    #endregion
}
