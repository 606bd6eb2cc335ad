/*
 * Starts the post's task service when the module initialises, and manages task settings, routings
 * and recurring tasks. The start call swallows any exception, so a failure there never stops
 * module loading. TachesReglages opens a fresh context from its factory in each method and
 * disposes it before returning, so no tracked entities carry over between calls. Settings reads
 * and writes first obtain the settings entity through MoteurTaches.AssurerReglagesAsync, then
 * modify and save that same instance. NouvelleTache holds the fields of a hand-made task, and
 * TacheRefuseeException carries the user-facing reason a request was rejected.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;
using DalvoNo.Modules.Taches.Poste;

namespace DalvoNo.Modules.Taches;

/// <summary>Module Taches : démarre le service des tâches du poste.</summary>
public partial class TachesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // Any exception from resolving the service or from Demarrer is discarded, and the module
        // finishes initialising with the service not started.
        try
        {
            containerProvider.Resolve<TachesPosteService>().Demarrer();
        }
        catch (Exception) { }
    }
}

/// <summary>Activation et moteur de règles des tâches (réglages ReglagesTaches, sur AppDbContext frais).</summary>
public class TachesReglages
{
    private readonly Func<AppDbContext> _db;

    public TachesReglages(Func<AppDbContext> db) => _db = db;
    /// <summary>
    /// Without a factory, each call builds a new AppDbContext.
    /// </summary>
    public TachesReglages() : this(() => new AppDbContext()) { }

    public async System.Threading.Tasks.Task<ReglagesTachesSet> LireAsync()
    {
        await using var db = _db();
        var reglages = await MoteurTaches.AssurerReglagesAsync(db);
        // Routings are prepared on the same context before the settings are returned, so a read
        // also prepares them.
        await MoteurTaches.AssurerRoutagesAsync(db);
        return reglages;
    }

    /// <summary>Drapeau d'activation des tâches. Formule sans employés ou aucun réglage :
    /// faux, sans créer de ligne.</summary>
    public static async System.Threading.Tasks.Task<bool> ActivesAsync(
        Func<AppDbContext> db, System.Threading.CancellationToken ct = default)
    {
        // Checked before any context is opened, so this case never touches the database.
        if (!Core.Services.FormuleOfficine.EmployesInclus)
            return false;
        await using var ctx = db();
        // With no settings row, FirstOrDefaultAsync yields false, and the no-tracking read without
        // a save leaves the table unchanged.
        return await ctx.ReglagesTaches.AsNoTracking().Select(r => r.TachesActives)
            .FirstOrDefaultAsync(ct);
    }

    public System.Threading.Tasks.Task<bool> ActivesAsync(
        System.Threading.CancellationToken ct = default) => ActivesAsync(_db, ct);

    public async System.Threading.Tasks.Task ActiverAsync(bool actives)
    {
        await using var db = _db();
        var reglages = await MoteurTaches.AssurerReglagesAsync(db);
        reglages.TachesActives = actives;
        reglages.ModifieLe = DateTime.Now;
        await db.SaveChangesAsync();
    }

    public async System.Threading.Tasks.Task SauverAsync(
        bool moteurActif, bool escaladeTelegram, bool compteRendu, TimeSpan heureCompteRendu)
    {
        await using var db = _db();
        var reglages = await MoteurTaches.AssurerReglagesAsync(db);
        reglages.MoteurActif = moteurActif;
        reglages.EscaladeTelegram = escaladeTelegram;
        reglages.CompteRenduSoir = compteRendu;
        reglages.HeureCompteRendu = heureCompteRendu;
        reglages.ModifieLe = DateTime.Now;
        await db.SaveChangesAsync();
    }

    public async System.Threading.Tasks.Task SauverRoutagesAsync(System.Collections.Generic.IEnumerable<TacheRoutageSet> routages)
    {
        await using var db = _db();
        // Keys compare case-insensitively, so an incoming "stock" updates an existing "Stock" row
        // instead of adding one.
        var existants = await db.TachesRoutage.ToDictionaryAsync(
            r => r.Type, StringComparer.OrdinalIgnoreCase);
        foreach (var r in routages)
        {
            if (!existants.TryGetValue(r.Type, out var cible))
            {
                cible = new TacheRoutageSet { Type = r.Type };
                db.TachesRoutage.Add(cible);
            }
            cible.Actif = r.Actif;
            cible.Destinataires = r.Destinataires;
            // Incoming values are bounded before storing; for example, a threshold of -3 is stored
            // as 0.
            cible.Seuil = Math.Max(0, r.Seuil);
            // A reminder delay of 2 minutes becomes 5, the minimum.
            cible.DelaiRelanceMinutes = Math.Max(5, r.DelaiRelanceMinutes);
            // Escalation is never earlier than the reminder: an escalation of 3 minutes with a
            // reminder of 5 is stored as 5.
            cible.DelaiEscaladeMinutes = Math.Max(cible.DelaiRelanceMinutes, r.DelaiEscaladeMinutes);
            // The open-task cap stays within 1 to 500: 0 becomes 1 and 900 becomes 500.
            cible.MaxTachesOuvertes = Math.Clamp(r.MaxTachesOuvertes, 1, 500);
            cible.ModifieLe = DateTime.Now;
        }
        await db.SaveChangesAsync();
    }

    // ---- Récurrentes ----

    /// <summary>Crée une récurrente ; retourne son id.</summary>
    public async System.Threading.Tasks.Task<int> CreerRecurrenteAsync(TacheRecurrenteSet modele)
    {
        if (string.IsNullOrWhiteSpace(modele.Titre))
            throw new TacheRefuseeException("Le titre de la tâche est obligatoire.");
        // A weekly task whose JoursSemaine is 0 has no day to run on, so it is rejected.
        if (modele.Frequence == "Hebdomadaire" && modele.JoursSemaine == 0)
            throw new TacheRefuseeException("Cochez au moins un jour de la semaine.");

        await using var db = _db();
        // The id is reset so the database assigns a new key, which is read back from the model
        // after saving.
        modele.Id = 0;
        modele.CreeLe = DateTime.Now;
        modele.ModifieLe = DateTime.Now;
        db.TachesRecurrentes.Add(modele);
        await db.SaveChangesAsync();
        return modele.Id;
    }

    public async System.Threading.Tasks.Task ActiverRecurrenteAsync(int id, bool actif)
    {
        await using var db = _db();
        // The update runs directly in the database without loading the entity, and n is the number
        // of affected rows.
        int n = await db.TachesRecurrentes.Where(r => r.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Actif, actif)
                .SetProperty(r => r.ModifieLe, DateTime.Now));
        // Zero affected rows means no recurring task has that id.
        if (n == 0)
            throw new TacheRefuseeException("Tâche récurrente introuvable.");
    }

    /// <summary>Rôles pour le sélecteur de destinataires (Id, Nom).</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<(int Id, string Nom)>> RolesAsync()
    {
        await using var db = _db();
        var roles = await db.Roles.AsNoTracking().OrderBy(r => r.Nom).Select(r => new { r.Id, r.Nom })
            .ToListAsync();
        // Names fall back in memory after the query, so a role with id 5 and no name shows as
        // "Rôle 5".
        return roles.Select(r => (r.Id, r.Nom ?? $"Rôle {r.Id}")).ToList();
    }
}

/// <summary>Tâche à créer à la main.</summary>
public sealed class NouvelleTache
{
    /// <summary>
    /// The defaults describe a manual task for the team with no required proof.
    /// </summary>
    public string Type { get; set; } = "Manuelle";
    public string Titre { get; set; } = "";
    public string? Consigne { get; set; }
    public DestinataireTache Destinataire { get; set; } = DestinataireTache.Equipe;
    public DateTime? ProgrammeeLe { get; set; }
    public DateTime? Echeance { get; set; }
    public int Priorite { get; set; }
    public string PreuveExigee { get; set; } = "Aucune";
    public bool ValidationAdmin { get; set; }
    public System.Collections.Generic.List<string> Etapes { get; set; } = new();
    public string Origine { get; set; } = "Titulaire";
    public string? ObjetType { get; set; }
    public string? ObjetId { get; set; }
    /// <summary>Récurrente ayant produit la tâche.</summary>
    public int? RecurrenteId { get; set; }
    public decimal? Compteur { get; set; }
    public string? UniteCompteur { get; set; }
    public string? Cle { get; set; }
}

/// <summary>Demande de tâche refusée.</summary>
public sealed class TacheRefuseeException : Exception
{
    public TacheRefuseeException(string message) : base(message) { }
}
