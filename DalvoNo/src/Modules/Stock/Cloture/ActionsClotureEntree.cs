using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Support;

namespace DalvoNo.Modules.Stock.Cloture;

/// <summary>
/// Clôture d'une entrée, mécanique propre aux vues qui listent des entrées : deux commandes
/// identiques partout. La correspondance entre une ligne et ses entrées se décide par écran :
/// une seule entrée ou plusieurs.
/// </summary>
/// <remarks>
/// Seul l'administrateur clôture, et seul lui réouvre.
/// </remarks>
public static class ActionsClotureEntree
{
    public const string Titre = "Entrée clôturée";

    /// <summary>
    /// Les deux commandes qui visent les entrées d'une ligne : <paramref name="entrees"/> donne
    /// leurs identifiants — plusieurs pour une ligne qui en regroupe.
    /// </summary>
    public static ICommand[] Creer(Func<IPKable?, Task<IReadOnlyList<int>>> entrees,
        Func<Task>? apres, string libelle = "l'entrée") =>
    [
        new AppCommand<IPKable>(async e => await BasculerAsync(e, entrees, apres, libelle, cloturer: true))
        {
            Caption = "Clôturer",
            Icon1Path = "pack://application:,,,/Ressources/Icons/SessionFermee.png",
            ToolTip = $"Administrateur : clôture {libelle} — plus aucune modification, lots compris, jusqu'à la réouverture.",
        },
        new AppCommand<IPKable>(async e => await BasculerAsync(e, entrees, apres, libelle, cloturer: false))
        {
            Caption = "Réouvrir",
            Icon1Path = "pack://application:,,,/Ressources/Icons/SessionOuverte.png",
            ToolTip = $"Administrateur : réouvre {libelle} pour permettre de nouveau les modifications.",
        },
    ];

    /// <summary>Variante pour les vues dont la ligne EST une entrée : son identifiant.</summary>
    public static ICommand[] Creer(Func<Task>? apres, string libelle = "l'entrée") =>
        Creer(e => Task.FromResult<IReadOnlyList<int>>(e is null ? [] : [e.Id]), apres, libelle);

    private static async Task BasculerAsync(IPKable? ligne,
        Func<IPKable?, Task<IReadOnlyList<int>>> entrees, Func<Task>? apres, string libelle, bool cloturer)
    {
        if (ligne is null)
        {
            return;
        }

        // The administrator check comes before any id lookup, so other users never trigger a
        // database read.
        if (!AdministrateurConnecte())
        {
            Afficher("Seul l'administrateur (session du titulaire) peut clôturer ou réouvrir une entrée.",
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // Ids are resolved only after the admin check and inside the try block. Failures while
            // resolving them are reported like write failures.
            var ids = await entrees(ligne);
            if (ids.Count == 0)
            {
                Afficher("Aucune entrée à traiter pour cette ligne.", MessageBoxImage.Information);
                return;
            }

            // Declining, or having no running Application, ends the action without touching the
            // database.
            if (!Confirmer(cloturer
                ? $"Clôturer {libelle} ? Plus rien n'y sera modifiable ni supprimable, lots compris "
                  + "(écran Lots, téléphone, portail), tant que vous ne réouvrez pas."
                : $"Réouvrir {libelle} ? Les employés qui en ont le droit pourront de nouveau y apporter "
                  + "des modifications.",
                cloturer ? "Clôturer" : "Réouvrir"))
            {
                return;
            }

            // The result is the number of entries whose state actually changed. 0 means every id
            // was already in the requested state.
            var modifiees = cloturer
                ? await ClotureEntrees.CloturerAsync(Db, ids)
                : await ClotureEntrees.ReouvrirAsync(Db, ids);

            if (modifiees == 0)
            {
                Afficher(cloturer ? "Déjà clôturée : rien n'a changé." : "Déjà ouverte : rien n'a changé.",
                    MessageBoxImage.Information);
            }
            // The follow-up refresh runs even when nothing changed, so the screen reflects another
            // workstation's change too.
            if (apres is not null)
            {
                await apres();
            }
        }
        catch (Exception ex)
        {
            CrashReporter.Report(ex, cloturer ? "Clôture d'une entrée" : "Réouverture d'une entrée");
            Afficher($"L'opération n'a pas pu être enregistrée : {ex.Message}", MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Avant de modifier ou supprimer une entrée : <c>true</c> si elle est clôturée — l'explication
    /// est déjà affichée, l'appelant n'ajoute rien.
    /// </summary>
    public static async Task<bool> RefuserSiClotureeAsync(int entreeId, string? numero = null)
    {
        // An id of zero or less has no saved entry, so there is nothing to check.
        if (entreeId <= 0)
        {
            return false;
        }

        DateTime? cloture;
        try
        {
            // A null date means the entry is open. Any date means it is closed.
            cloture = await ClotureEntrees.DateClotureAsync(Db, entreeId);
        }
#pragma warning disable CA1031 // base indisponible : aucun refus local
        catch
        {
            // If the database cannot be read, the local check does not block. The edit goes ahead
            // on this path.
            return false;
        }
#pragma warning restore CA1031

        if (cloture is null)
        {
            return false;
        }

        Afficher(ClotureEntrees.MessageEntreeCloturee(ClotureEntrees.Designation(entreeId, numero), cloture),
            MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// <c>true</c> si le lot appartient à une entrée clôturée — message affiché.
    /// </summary>
    public static async Task<bool> RefuserLotSiClotureAsync(int ligneEntreeId)
    {
        string? entree;
        try
        {
            // Null means the batch's entry is not closed. Otherwise the returned text names the
            // entry in the message.
            entree = await ClotureEntrees.EntreeClotureeDuLotAsync(Db, ligneEntreeId);
        }
#pragma warning disable CA1031 // base indisponible : aucun refus local
        catch
        {
            return false;
        }
#pragma warning restore CA1031

        if (entree is null)
        {
            return false;
        }

        Afficher(ClotureEntrees.MessageLotCloture(entree), MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// <c>true</c> si l'entrée est clôturée — message affiché : ni son en-tête ni son contenu ne
    /// s'ouvrent en modification.
    /// </summary>
    public static bool RefuserEdition(DalvoNo.Models.EntreeSet? entree)
    {
        // A null entry, or one without a closing date, may be edited.
        if (entree?.DateCloture == null)
        {
            return false;
        }

        // Only supplier entries and credit-note entries carry a number. Other kinds are designated
        // by Id alone.
        var numero = (entree as DalvoNo.Models.EntreeFournisseurSet)?.Numero
            ?? (entree as DalvoNo.Models.EntreeAvoirSet)?.Numero;
        Afficher(ClotureEntrees.MessageEntreeCloturee(ClotureEntrees.Designation(entree.Id, numero), entree.DateCloture)
            + Environment.NewLine + Environment.NewLine
            + "Son contenu se consulte dans le journal (clic sur la ligne).",
            MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Rattrape un refus du serveur (entrée clôturée par un autre poste) : <c>true</c> et message
    /// affiché — à appeler dans le <c>catch</c> des écritures pour épargner le journal d'erreurs.
    /// </summary>
    public static bool AvertirSiRefus(Exception ex)
    {
        // Exceptions that are not this refusal return false, so the caller's usual error handling
        // still runs.
        if (!RefusServeur.EstEntreeCloturee(ex, out var message))
        {
            return false;
        }

        Afficher(message, MessageBoxImage.Warning);
        return true;
    }

    // ---------------------------------------------------------------- Affichage

    private static void Afficher(string message, MessageBoxImage image) =>
        Application.Current?.Dispatcher.Invoke(() =>
            MessageBox.Show(message, Titre, MessageBoxButton.OK, image));

    /// <summary>
    /// Without a running Application the answer is treated as No.
    /// </summary>
    private static bool Confirmer(string question, string titre) =>
        Application.Current?.Dispatcher.Invoke(() =>
            MessageBox.Show(question, titre, MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes) ?? false;

    /// <summary>
    /// Hors mode multi-utilisateur, toute session vaut administrateur ; sinon, la session doit
    /// être celle de l'administrateur.
    /// </summary>
    public static bool AdministrateurConnecte()
    {
        try
        {
            var container = ContainerLocator.Container;
            var settings = container.Resolve<IApplicationSettings>();
            var security = container.Resolve<ISecurityService>();
            // In single-user mode any session counts as administrator. In multi-user mode only the
            // admin session does.
            return !settings.IsMultiUserMode || security.IsAdminSession;
        }
#pragma warning disable CA1031 // services indisponibles : aucune action exposée
        catch
        {
            // If the services cannot be resolved, the user is treated as not administrator, and
            // closing or reopening is refused.
            return false;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// The factory is resolved from the container on every access rather than held in a static
    /// field.
    /// </summary>
    private static Func<DbContext> Db => Prism.Ioc.ContainerLocator.Container.Resolve<Func<DbContext>>();
}
