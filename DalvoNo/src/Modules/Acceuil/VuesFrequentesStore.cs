using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalvoNo.Modules.Acceuil;

/// <summary>
/// Usage LOCAL (par poste) des vues du centre de consultation, pour le « top des
/// vues fréquentes » de l'Accueil.
///
/// Fréquence PUIS récence — PAS LRU : un onglet ouvert une seule fois aujourd'hui ne
/// doit pas évincer celui qu'on consulte chaque jour depuis des mois. Le score est un
/// compteur décroissant de demi-vie 14 jours : chaque ouverture l'alourdit, et il
/// s'éteint de lui-même pour ce que plus personne n'ouvre. Le classement se recalcule
/// à l'affichage (il dépend du temps) ; un seul JSON, par employé.
/// </summary>
public sealed class VuesFrequentesStore
{
    /// <summary>
    /// Score is stored as of Derniere, not as of now; always read it through ScoreA to get its
    /// current value.
    /// </summary>
    public sealed class Usage
    {
        public int Ouvertures { get; set; }
        public double Score { get; set; }
        public DateTime Derniere { get; set; }
    }

    public const double DemiVieJours = 14;

    public static VuesFrequentesStore Default => _default.Value;
    static readonly Lazy<VuesFrequentesStore> _default = new(() => new VuesFrequentesStore(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo", "vues-frequentes.json"),
        () => DateTime.Now));

    /// <summary>Déclenché après un changement, pour remettre le top de l'Accueil à jour.</summary>
    public event EventHandler Modifie;

    private readonly object _verrou = new();
    private readonly string _chemin;
    private readonly Func<DateTime> _maintenant;
    /// <summary>
    /// Keyed by employee id in invariant culture, then by view key; null until the first access
    /// loads the file.
    /// </summary>
    private Dictionary<string, Dictionary<string, Usage>> _parEmploye;

    public VuesFrequentesStore(string chemin, Func<DateTime> maintenant)
    {
        _chemin = chemin;
        _maintenant = maintenant;
    }

    /// <summary>
    /// Compte une ouverture : le score est ramené à maintenant (on ne le fonde pas sur
    /// le score stocké tel quel, qui est daté) avant d'être alourdi.
    /// </summary>
    public void Enregistrer(int employeId, string cle)
    {
        // Blank keys are ignored, so no entry and no event.
        if (string.IsNullOrWhiteSpace(cle)) return;
        var maintenant = _maintenant();
        lock (_verrou)
        {
            var vues = VuesDe(employeId, creer: true);
            // A new Usage starts at score 0, so the first opening gives exactly 1.
            if (!vues.TryGetValue(cle, out var usage)) vues[cle] = usage = new Usage();
            // Decay first, then add: a view at score 4 last opened 14 days ago becomes 4 × 0.5 + 1
            // = 3.
            usage.Score = ScoreA(usage, maintenant) + 1;
            usage.Ouvertures++;
            usage.Derniere = maintenant;
            // Saved inside the lock so two writers cannot serialize a half-updated dictionary.
            Sauver();
        }
        // Raised outside the lock so handlers that call Top cannot deadlock on it.
        Modifie?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Le top : fréquence pondérée par la récence, les ex aequo départagés par ce qui
    /// s'est ouvert en dernier. <paramref name="retenir"/> filtre une clé caducée avant
    /// de la compter — sinon un total d'onglets plafonné l'évincerait à tort.
    /// </summary>
    public IReadOnlyList<(string Cle, Usage Usage)> Top(int employeId, int n, Func<string, bool> retenir = null)
    {
        // One clock reading for every entry, so all scores are compared at the same instant.
        var maintenant = _maintenant();
        lock (_verrou)
            return [.. VuesDe(employeId, creer: false)
                .Where(kv => retenir == null || retenir(kv.Key))
                .Select(kv => (Cle: kv.Key, Usage: new Usage
                {
                    Ouvertures = kv.Value.Ouvertures,
                    Score = ScoreA(kv.Value, maintenant),
                    Derniere = kv.Value.Derniere,
                }))
                .OrderByDescending(x => x.Usage.Score)
                .ThenByDescending(x => x.Usage.Derniere)
                .Take(n)
                .Select(x => (x.Cle, x.Usage))];
    }

    /// <summary>Score ramené à <paramref name="now"/> (exposé pour les tests).</summary>
    public static double ScoreA(Usage u, DateTime now)
    {
        if (u == null || u.Score <= 0) return 0;
        // A Derniere in the future counts as zero days elapsed, so clock changes never inflate a
        // score.
        var jours = Math.Max(0, (now - u.Derniere).TotalDays);
        // Example: score 8 after 28 days gives 8 × 0.5² = 2.
        return u.Score * Math.Pow(0.5, jours / DemiVieJours);
    }

    private Dictionary<string, Usage> VuesDe(int employeId, bool creer)
    {
        _parEmploye ??= Charger();
        var cle = employeId.ToString(CultureInfo.InvariantCulture);
        if (_parEmploye.TryGetValue(cle, out var vues)) return vues;
        vues = [];
        // Reading an unknown employee returns a detached empty map, so Top never adds entries to
        // the file.
        if (creer) _parEmploye[cle] = vues;
        return vues;
    }

    private Dictionary<string, Dictionary<string, Usage>> Charger()
    {
        try
        {
            // A missing, unreadable or "null" file yields an empty map; the next save overwrites
            // it.
            if (File.Exists(_chemin))
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Usage>>>(File.ReadAllText(_chemin)) ?? [];
        }
        catch { /* meilleur effort : un fichier abîmé ne doit pas bloquer l'ouverture d'une vue */ }
        return [];
    }

    private void Sauver()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_chemin));
            // Writing to a temporary file and then moving it means a crash mid-write leaves the
            // previous JSON intact.
            var tmp = _chemin + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_parEmploye));
            File.Move(tmp, _chemin, overwrite: true);
        }
        catch { /* meilleur effort */ }
    }
}
