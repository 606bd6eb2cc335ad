using System.Globalization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Projections;

namespace DalvoNo.Modules.Taches;

/// <summary>Jetons détenus par patient CHIFA dont le traitement chronique arrive à sa fin : le
/// pharmacien appelle pour le renouvellement. Le contact est celui saisi au dossier client
/// (NSS + rang) ; sans numéro, pas de jeton.</summary>
public sealed class VeilleurAppelsChroniques : IVeilleurTaches
{
    /// <summary>Fenêtre : fins de traitement jusqu'à ce nombre de jours après la fin projetée.</summary>
    public const int RetardMaxJours = 30;

    /// <summary>Nombre maximal de produits cités par jeton.</summary>
    public const int ProduitsCites = 4;

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private readonly Func<DateTime, DateTime, CancellationToken, Task<List<FinTraitementChronique>>> _fins;

    public VeilleurAppelsChroniques(Func<ChifaOfficineContext>? chifa = null)
    {
        Func<ChifaOfficineContext> source = chifa ?? (() => new ChifaOfficineContext());
        _fins = (du, au, ct) =>
            new ProjectionsChroniquesRepository(source).GetFinsDeTraitementAsync(du, au, ct: ct);
    }

    /// <summary>Seam de test : les fins de traitement sont fournies directement.</summary>
    public VeilleurAppelsChroniques(
        Func<DateTime, DateTime, CancellationToken, Task<List<FinTraitementChronique>>> fins)
    {
        _fins = fins;
    }

    public string Type => "AppelClientChronique";
    public TimeSpan Cadence => TimeSpan.FromMinutes(30);

    /// <summary>Clé stable d'un jeton : assuré (NSS + rang AD) + date de fin projetée. Une autre date
    /// de fin fait un jeton distinct.</summary>
    public static string Cle(string numAssure, string? rang, DateTime fin) =>
        $"chronique:{numAssure.Trim()}|{rang?.Trim()}:{fin.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}";

    public async Task<DetectionTaches> DetecterAsync(
        AppDbContext db, TacheRoutageSet routage, DateTime maintenant, CancellationToken ct)
    {
        DetectionTaches detection = new();
        DateTime aujourdhui = maintenant.Date;
        // The window runs from RetardMaxJours days before today to Seuil days ahead; a negative
        // Seuil is clamped to today. With Seuil 7 on 10 March, ends from 8 February to 17 March
        // are fetched.
        List<FinTraitementChronique> fins = await _fins(aujourdhui.AddDays(-RetardMaxJours),
            aujourdhui.AddDays(Math.Max(0, routage.Seuil)), ct);
        if (fins.Count == 0) return detection;

        // Contact du dossier client : NSS (+ rang) exacts.
        List<string> nss = [.. fins.Select(f => f.NumAssure.Trim()).Distinct()];
        // Clients with several rows for the same NSS and rang keep only the first; a null rang is
        // keyed as an empty string so it matches a null RangAd.
        Dictionary<(string Nss, string Rang), (string? Nom, string? Prenom, string? Telephone)> clients =
            (await db.Clients.AsNoTracking()
                .Where(c => c.NSS != null && nss.Contains(c.NSS) && c.Telephone != null && c.Telephone != "")
                .Select(c => new { c.NSS, c.Rang, c.Nom, c.Prenom, c.Telephone })
                .ToListAsync(ct))
            .GroupBy(c => (Nss: c.NSS!.Trim(), Rang: c.Rang?.Trim() ?? ""))
            .ToDictionary(g => g.Key, g => { var c = g.First(); return (c.Nom, c.Prenom, c.Telephone); });

        // An end with no matching client yields a default tuple whose null telephone drops it
        // here, so no token is created without a number.
        List<(FinTraitementChronique Fin, (string? Nom, string? Prenom, string? Telephone) Client)> avecTel = [.. fins
            .Select(f => (Fin: f, Client: clients.TryGetValue((f.NumAssure.Trim(), f.RangAd?.Trim() ?? ""), out var c) ? c : default))
            .Where(x => !string.IsNullOrWhiteSpace(x.Client.Telephone))];
        if (avecTel.Count == 0) return detection;

        // Only tasks already marked "Faite" count as handled; open tasks with the same key are
        // left to the engine and still receive a fresh signal.
        List<string> cles = [.. avecTel.Select(x => Cle(x.Fin.NumAssure, x.Fin.RangAd, x.Fin.Fin))];
        HashSet<string> existantes = (await db.Taches.AsNoTracking()
            .Where(t => t.Type == Type && t.Statut == "Faite" && t.Cle != null && cles.Contains(t.Cle))
            .Select(t => t.Cle!)
            .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

        foreach ((FinTraitementChronique fin, (string? Nom, string? Prenom, string? Telephone) client) in avecTel)
        {
            string cle = Cle(fin.NumAssure, fin.RangAd, fin.Fin);
            // The key is recorded as valid before the handled check, so a finished task stays
            // listed among the current keys.
            detection.ClesValides.Add(cle);
            if (existantes.Contains(cle)) continue; // déjà traitée : pas rejouée
            string qui = $"{client.Nom} {client.Prenom}".Trim();
            // Falls back to the projection's name, then to the NSS, when the client record has
            // neither name nor first name.
            if (qui.Length == 0) qui = fin.Nom ?? fin.NumAssure;
            detection.Signaux.Add(new SignalTache
            {
                Cle = cle,
                Titre = $"Appeler {qui} — traitement chronique à renouveler (fin le {fin.Fin.ToString("dd/MM", Fr)})",
                Consigne = Consigne(client.Telephone!, fin, aujourdhui),
                Priorite = fin.Fin <= aujourdhui ? 1 : 0,
                Echeance = (fin.Fin < aujourdhui ? aujourdhui : fin.Fin).AddHours(18),
                Depuis = fin.Fin,
                PreuveExigee = "Commentaire",
            });
        }
        return detection;
    }

    /// <summary>Texte du jeton : qui appeler, depuis quand (ou jusqu'à quand) le traitement court.</summary>
    public static string Consigne(string telephone, FinTraitementChronique fin, DateTime aujourdhui)
    {
        string noms = string.Join(", ", fin.Produits.Take(ProduitsCites));
        // Beyond four products the rest is summarised: with six products the text lists four then
        // adds the pluralised count of 2 "autre".
        if (fin.Produits.Count > ProduitsCites) noms += " et " + CompteRenduTaches.Pluriel(fin.Produits.Count - ProduitsCites, "autre", null);
        string position = fin.Fin < aujourdhui
            ? $"épuisé depuis le {fin.Fin.ToString("dd/MM/yyyy", Fr)}"
            : fin.Fin == aujourdhui ? "s'épuise aujourd'hui" : $"s'épuise le {fin.Fin.ToString("dd/MM/yyyy", Fr)}";
        return
            $"📞 {telephone.Trim()}\n" +
            $"Traitement chronique {position} (dernière délivrance le {fin.DerniereDelivrance.ToString("dd/MM/yyyy", Fr)}) : {noms}.\n" +
            "Proposer de préparer le renouvellement (ordonnance, carte CHIFA), puis noter sa réponse en terminant la tâche.";
    }
}
