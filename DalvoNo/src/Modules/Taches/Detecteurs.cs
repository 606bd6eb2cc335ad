using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

// ═══════════════════════════════════════════════════════════════════════════
//  LES VEILLEURS
//
//  Un veilleur ne fait AUCUNE écriture en base : il LIT l'état du monde
//  (instances, caisses…) et dit lequel mérite qu'on s'en occupe.
// ═══════════════════════════════════════════════════════════════════════════

internal static class Fmt
{
    public static readonly System.Globalization.CultureInfo Fr
        = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Amounts are rounded to whole dinars with French digit grouping, so 1234.5m gives "1 235 DA"
    /// (group separator per the fr-FR culture).
    /// </summary>
    public static string Da(decimal m) => m.ToString("N0", Fr) + " DA";
    /// <summary>« 3 j » / « 5 h » — âge d'un signal en langage humain.</summary>
    public static string Age(TimeSpan d) => d.TotalDays >= 1
        ? $"{(int)d.TotalDays} j"
        : $"{Math.Max(1, (int)d.TotalHours)} h";
}

// ── Instance CHIFA en attente ──────────────────────────────────────────

/// <summary>
/// Chaque dossier CHIFA laissé en instance et pas encore réglé
/// (IsInstanceReglee). Les dossiers plus récents que le seuil du routage
/// ou plus vieux que <see cref="AgeMaxJours"/> ne sont pas signalés.
/// </summary>
public sealed class VeilleurInstances : IVeilleurTaches
{
    public string Type => "InstanceChifaEnAttente";
    public TimeSpan Cadence => TimeSpan.FromMinutes(1);

    /// <summary>
    /// Dossiers older than this many days are consulted but never signalled.
    /// </summary>
    public const int AgeMaxJours = 90;

    static readonly System.Text.RegularExpressions.Regex Trace = new(
        @"^(Signature CHIFA refusée|Vente remise en instance|Facture N°.*annulée)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex Crochets
        = new(@"\s*!?\s*\[[^\]]*\]");
    static readonly System.Text.RegularExpressions.Regex CodeBrut
        = new(@"^[A-Z0-9_]{6,}$");
    public const int MotifMax = 160;

    /// <summary>
    /// MotifsInstance accumule toute la vie du dossier, ligne par ligne,
    /// avec des crochets de diagnostic ([CTX], [SESSION], [STACK]…) et,
    /// parfois, un point d'exclamation. On ne garde que les LIGNES DE
    /// TRACE : « Signature … refusée », « Vente remise … », « Facture N° …
    /// annulée ». À défaut, on joint les lignes restantes.
    /// </summary>
    public static string? MotifCourt(string? motifs)
    {
        if (string.IsNullOrWhiteSpace(motifs))
            return null;
        // Each line loses its bracketed diagnostics and trailing "!", then headers ending in ':',
        // error lines and bare all-caps codes of six or more characters are dropped.
        var lignes = motifs.Split('\n')
            .Select(l => Crochets.Replace(l, "").Trim().TrimEnd('!', ' '))
            .Where(l => l.Length > 0
                     && !l.EndsWith(':')
                     && !l.StartsWith("Erreur ", StringComparison.OrdinalIgnoreCase)
                     && !l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                     && !CodeBrut.IsMatch(l))
            .ToList();
        var traces = lignes.Where(l => Trace.IsMatch(l)).ToList();
        // La trace posée LA DERNIÈRE dit l'état courant du dossier.
        string court = traces.Count > 0
            ? traces[^1]
            : string.Join(" · ", lignes);
        court = court.TrimEnd('.', ' ');
        if (court.Length == 0) return null;
        // The cut keeps MotifMax - 1 characters plus the ellipsis, so the result never exceeds 160
        // characters.
        return court.Length > MotifMax
            ? court[..(MotifMax - 1)].TrimEnd() + "…" : court;
    }

    public async Task<DetectionTaches> DetecterAsync(
        AppDbContext db, TacheRoutageSet routage,
        DateTime maintenant, CancellationToken ct)
    {
        var det = new DetectionTaches();
        // MotifsInstance ne disant pas le moment du blocage, on le prend
        // dans la date du dossier.
        var seuil = maintenant.AddHours(-Math.Max(0, routage.Seuil));
        var debut = maintenant.AddDays(-AgeMaxJours);

        var sorties = await db.SortieVenteChifaSets.AsNoTracking()
            .Where(s => s.IsInstance && !s.IsInstanceReglee)
            .Select(s => new
            {
                s.Id, s.Date, s.DateEcheance, s.TotalSortie, s.MotifsInstance,
                Client = s.ClientSet == null
                    ? null
                    : s.ClientSet.Nom + " " + s.ClientSet.Prenom,
            })
            .ToListAsync(ct);

        foreach (var s in sorties)
        {
            var cle = "instance:" + s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            det.ClesValides.Add(cle);

            // A dossier is still added to ClesValides before this skip, so a dossier that is too
            // recent or too old counts as consulted rather than vanished.
            if (s.Date > seuil) continue;     // en instance depuis peu
            if (s.Date < debut) continue;     // trop ancienne

            // L'urgence tient à la date d'échéance, pas à l'âge du dossier.
            bool enretard = s.DateEcheance is { } e && e.Date < maintenant.Date;
            // A client with no linked record yields null here and a client with empty names yields
            // a single space, both caught by the whitespace test.
            var nom = string.IsNullOrWhiteSpace(s.Client)
                ? "client non renseigné" : s.Client!.Trim();

            det.Signaux.Add(new SignalTache
            {
                Cle = cle,
                Titre = $"Régler l'instance de {nom} du {s.Date:dd/MM}",
                Consigne = $"Instance n° {s.Id} du {s.Date:dd/MM/yyyy} "
                         + $"({Fmt.Da(s.TotalSortie)})"
                         + (MotifCourt(s.MotifsInstance) is {} m ? $". Motif : {m}" : "")
                         + (enretard ? ". Échéance dépassée." : "")
                         + "\nRelancer le client (ordonnance, cachet, carte…) ou régler l'instance.",
                ObjetType = "Instance",
                ObjetId = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Priorite = enretard ? PrioriteTache.Haute : PrioriteTache.Normale,
                Echeance = s.DateEcheance,
                Depuis = s.Date,
            });
        }

        return det;
    }
}

// ── Caisse non clôturée ────────────────────────────────────────────────

/// <summary>
/// La session ouverte trop longtemps : tiroir figé, encaissements figés,
/// ventes qui montent dans une caisse déjà oubliée. AgeMax élimine les
/// sessions jamais fermées d'avant le mécanisme.
/// </summary>
public sealed class VeilleurCaisses : IVeilleurTaches
{
    public string Type => "CaisseNonCloturee";
    public TimeSpan Cadence => TimeSpan.FromMinutes(1);

    public const int AgeMaxJours = 7;

    public async Task<DetectionTaches> DetecterAsync(
        AppDbContext db, TacheRoutageSet routage,
        DateTime maintenant, CancellationToken ct)
    {
        var det = new DetectionTaches();
        // Unlike the instance watcher, the floor here is one hour, so a zero or negative Seuil
        // still leaves a freshly opened session alone for an hour.
        var seuil = maintenant.AddHours(-Math.Max(1, routage.Seuil));
        var debut = maintenant.AddDays(-AgeMaxJours);

        var sessions = await db.Set<SessionSet>().AsNoTracking()
            .Where(s => s.DateCloture == default)
            .Select(s => new
            {
                s.Id, s.DateOuverture, s.EmployeSetIdOuverture,
                Poste = s.PosteSet.NomCaisse ?? s.PosteSet.NomPC,
            })
            .ToListAsync(ct);

        // Un seul fetch pour tous les noms des ouvreurs, au lieu d'une
        // requête par session.
        var idsOuvreurs = sessions
            .Where(s => s.EmployeSetIdOuverture > 0)
            .Select(s => s.EmployeSetIdOuverture).Distinct().ToList();
        // Skipping the query when there are no ids avoids a round trip; ids of zero or below are
        // treated as no opener.
        var noms = idsOuvreurs.Count == 0
            ? []
            : await db.Set<EmployeSet>().AsNoTracking()
                .Where(e => idsOuvreurs.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id,
                    e => !string.IsNullOrWhiteSpace(e.Prenom) ? e.Prenom.Trim() : e.Nom ?? "",
                    ct);

        foreach (var s in sessions)
        {
            var cle = "session:" + s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            det.ClesValides.Add(cle);

            if (s.DateOuverture > seuil) continue;     // ouverte depuis peu
            // Sessions older than AgeMaxJours are skipped but their key stays valid, so they are
            // not reported as vanished.
            if (s.DateOuverture < debut) continue;     // avant le mécanisme

            string qui = noms.TryGetValue(s.EmployeSetIdOuverture, out var nom)
                         && nom.Length > 0 ? $" par {nom}" : "";

            det.Signaux.Add(new SignalTache
            {
                Cle = cle,
                Titre = $"Clôturer la caisse {s.Poste} ouverte{qui} " +
                        $"le {s.DateOuverture:dd/MM à HH:mm}",
                Consigne = "Compter le tiroir et clôturer la caisse " +
                           "dans Trésorerie ▸ Journal des caisses.",
                ObjetType = "Session",
                ObjetId = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Priorite = PrioriteTache.Haute,
                EmployePrefere = s.EmployeSetIdOuverture > 0
                    ? s.EmployeSetIdOuverture : null,
                Depuis = s.DateOuverture,
            });
        }

        return det;
    }
}
