using System;
using DalvoNo.Setup;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// État de la formation — mémorisé POUR LE POSTE (réglages partagés).
///
/// Lu au premier accès, enregistré immédiatement à chaque modification, et
/// la modification est signalée à qui veut se tenir à jour.
///
/// Quatre choses seulement :
/// <list type="bullet">
///   <item><description><see cref="FormationFaite"/> — le cycle a été
///   suivi jusqu'au bout.</description></item>
///   <item><description><see cref="VideoVue"/> — la vidéo a été ouverte
///   au moins une fois.</description></item>
///   <item><description><see cref="DerniereLecon"/> — la dernière leçon
///   quittée.</description></item>
///   <item><description><see cref="Masque"/> — le poste saute la formation.</description></item>
/// </list>
/// </summary>
public static class PremierDemarrageEtat
{
    /// <summary>
    /// Serializes the load-modify-save cycle so two writes never interleave and drop one another's
    /// field.
    /// </summary>
    private static readonly object Verrou = new();

    /// <summary>
    /// Runs once on first access to any member, so the properties hold the stored values before
    /// anyone reads them.
    /// </summary>
    static PremierDemarrageEtat()
    {
        Charger();
    }

    /// <summary>Signalé après chaque modification.</summary>
    public static event EventHandler? Change;

    /// <summary>Parcours suivi jusqu'au bout.</summary>
    public static bool FormationFaite { get; private set; }

    /// <summary>La vidéo a été ouverte au moins une fois.</summary>
    public static bool VideoVue { get; private set; }

    /// <summary>Dernière leçon quittée (0 = aucune).</summary>
    public static int DerniereLecon { get; private set; }

    /// <summary>Le poste saute la formation.</summary>
    public static bool Masque { get; private set; }

    /// <summary>Le cycle a été suivi jusqu'à sa dernière leçon.</summary>
    public static void MarquerFormationFaite()
    {
        FormationFaite = true;
        Ecrire(static settings => settings.PremierDemarrageFormationFaite = true);
    }

    /// <summary>La vidéo a été ouverte.</summary>
    public static void MarquerVideoVue()
    {
        VideoVue = true;
        Ecrire(static settings => settings.PremierDemarrageVideoVue = true);
    }

    /// <summary>Mémorise la leçon affichée, pour que l'onglet rouvre là où
    /// l'on s'était arrêté.</summary>
    public static void MemoriserLecon(int numero)
    {
        // Zero or negative numbers and the lesson already stored are skipped: no disk write and no
        // Change event for them.
        if (numero <= 0 || numero == DerniereLecon)
        {
            return;
        }

        DerniereLecon = numero;
        Ecrire(settings => settings.PremierDemarrageLecon = numero);
    }

    /// <summary>Le poste saute désormais la formation.</summary>
    public static void Masquer()
    {
        Masque = true;
        Ecrire(static settings => settings.PremierDemarrageMasque = true);
    }

    /// <summary>Remet le parcours à zéro, vidéo incluse.</summary>
    public static void Reinitialiser()
    {
        // Memory is reset before the write, so the state stays reset for this session even if
        // saving fails.
        Masque = false;
        VideoVue = false;
        FormationFaite = false;
        DerniereLecon = 0;
        Ecrire(static settings =>
        {
            settings.PremierDemarrageFormationFaite = false;
            settings.PremierDemarrageVideoVue = false;
            settings.PremierDemarrageMasque = false;
            settings.PremierDemarrageLecon = 0;
        });
    }

    private static void Charger()
    {
        try
        {
            var settings = SettingsService.Load();
            // With no settings object the defaults stay in place: nothing done, lesson 0, not
            // hidden.
            if (settings is null)
            {
                return;
            }

            FormationFaite = settings.PremierDemarrageFormationFaite;
            VideoVue = settings.PremierDemarrageVideoVue;
            Masque = settings.PremierDemarrageMasque;
            DerniereLecon = settings.PremierDemarrageLecon;
        }
        catch
        {
            // Réglages illisibles : l'état reste celui d'un premier démarrage.
        }
    }

    private static void Ecrire(Action<Models.ApplicationSettings> appliquer)
    {
        try
        {
            // Reloads the settings inside the lock and changes only the targeted fields, so other
            // settings saved meanwhile are kept.
            lock (Verrou)
            {
                var settings = SettingsService.Load();
                appliquer(settings);
                SettingsService.Save(settings);
            }
        }
        catch
        {
            // L'échec d'une écriture ne doit jamais interrompre l'employé.
        }

        // Raised outside the lock and even after a failed save, so listeners see the in-memory
        // state, which may differ from disk.
        Change?.Invoke(null, EventArgs.Empty);
    }
}
