using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Taches;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <para xml:space="preserve">Le module Tâches livrées au portail, et le rempart des rôles d'abord. La logique partagée vit
/// dans Modules.Taches -- ces fichiers ne font que la consommer et la protéger. Les
/// erreurs métier remontent avec un code stable, sous « ressultat » ; les fautes du portail tombent en
/// 400 par lui-même.</para>
/// </summary>
internal static class TachesDistance
{
    /// <summary>Rôles (JSON) : Taches:Read / Create / Update / Delete / ValidateAdmin. Tenues par le
    /// titulaire ; livrées ici aussi tant que la spécification n'en dit rien d'autre.</summary>
    public const string Ressource = "Taches";

    public const string MessageHorsFormule =
        "La formule de l'officine ne comprend pas la gestion des employés : " +
        "les tâches de l'officine ne sont pas disponibles.";

    /// <summary>L'activation des tâches (réglage de l'officine) se refuse comme tout au module : envoyé
    /// brut, l'écran affiche « HTTP 400 » -- message périmé et sombre (retour terrain). Le réglage
    /// est propre à l'officine, pas à la formule.</summary>
    public const string MessageDesactivees =
        "Les tâches de l'officine sont désactivées volontairement (réglage), ce n'est pas une panne. " +
        "Le titulaire les active au poste, en session administrateur : " +
        "Employés ▸ Tâches de l'officine ▸ Activer.";

    /// <summary>
    /// Throws when the payload deserializes to null, so callers never receive a null T; a missing
    /// payload is parsed as an empty string, which the serializer rejects with its own exception.
    /// </summary>
    public static T Lire<T>(AgentRequest requete, string methode)
        => JsonSerializer.Deserialize<T>(requete.PayloadJson ?? "", WireJson.Options)
           ?? throw new ArgumentException($"Charge utile absente pour {methode}.");

    /// <summary>
    /// <para xml:space="preserve">Qui agit. Le portail ne livre que son employé : il peut marquer le
    /// carnet « lue » et barrer ses propres tâches ; le « tout le monde » (lu à l'ouvert du poste) reste aux
    /// postes. L'employé est celui du jeton -- jamais un paramètre, jamais un JSON.</para>
    /// </summary>
    public static async Task<ActeurTache> ActeurAsync(
        Func<AppDbContext> dbFactory, long? employeId, CancellationToken ct)
    {
        // A missing, zero or negative employee id means the request acts as the titulaire, not as
        // an employee.
        if (employeId is null or <= 0) return ActeurTache.Titulaire;

        // L'étiquette dit « à distance » : le poste affiche des initiales que le titulaire sait être celles de
        // son employé ; derrière, quelqu'un d'autre a appuyé -- c'est ce qu'il doit voir.
        using var db = dbFactory();
        // The id is narrowed to int for the lookup; an unknown employee yields an empty name, so
        // the label still ends in " (à distance)".
        var nom = await db.Set<EmployeSet>().AsNoTracking().Where(e => e.Id == (int)employeId.Value)
                          .Select(e => e.Prenom + " " + e.Nom).FirstOrDefaultAsync(ct);
        return ActeurTache.Employe((int)employeId, (nom ?? "").Trim() + " (à distance)");
    }

    /// <summary>
    /// <para xml:space="preserve">Le module est vivant (réglage de l'officine) : à l'arrêt, on le dit -- le
    /// consommateur retire son entrée au lieu d'afficher une panne (retour terrain).</para>
    /// <para xml:space="preserve">L'ordre des gardes fait foi : la formule d'abord (« délit de complaisance »),
    /// l'activation ensuite -- le premier message de cette garde appartient à la spécification, on ne le touche
    /// pas ; le second vaut pour qui a payé le module mais l'a désactivé volontairement.</para>
    /// </summary>
    public static async Task ExigerActivesAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        // The plan check runs before the setting check, so a pharmacy without employee management
        // always gets the plan message even if tasks are also switched off.
        if (!FormuleOfficine.EmployesInclus)
            throw new ErreurMetierException("tache_refusee", MessageHorsFormule);
        if (!await TachesReglages.ActivesAsync(dbFactory, ct))
            throw new ErreurMetierException("tache_refusee", MessageDesactivees);
    }

    /// <summary>Le refus du module (droit, acteur) reste une demande refusée ; la tâche disparue aussi, mais
    /// sous son propre code -- le poste le distingue.</summary>
    public static async Task<T> TraduireAsync<T>(Func<Task<T>> action)
    {
        try { return await action(); }
        catch (TacheRefuseeException ex)
        {
            // The code is chosen by searching the message text: a refusal whose message contains
            // "n'existe plus" becomes tache_introuvable, every other refusal tache_refusee;
            // rewording that message changes the code the post receives.
            throw new ErreurMetierException(
                ex.Message.Contains("n'existe plus") ? "tache_introuvable" : "tache_refusee", ex.Message);
        }
    }

    // -----------------------------------------------------------------------------------------
    // Dos -- calqués sur la spécification.
    // -----------------------------------------------------------------------------------------

    public static TacheDto Dto(TacheLigne t) => new(
        t.Id, t.Type, t.TypeLibelle, t.Icone, t.Titre, t.Consigne,
        t.Statut, t.APrendre ? "À prendre" : t.StatutLibelle, t.Priorite,
        t.ProgrammeeLe, t.Echeance, t.TermineeLe, t.EnRetard,
        t.Avancement, t.EtapesTotal, t.EtapesCochees,
        t.Destinataire, t.DestinataireLibelle, t.EmployeSetId, t.EmployeNom,
        t.APrendre, t.FermetureAuto, t.FermeeParLaBase,
        t.ValidationAdmin, t.PreuveExigee, t.MotifBlocage, t.DernierMotifRefus, t.NbRefus);

    public static TacheEvenementDto Dto(EvenementLigne e) => new(
        e.Id, e.TacheId, e.TacheTitre, e.Le, e.Type, e.Libelle, e.Auteur, e.TexteAffiche);

    public static async Task<TacheDetailDto> DetailAsync(
        Func<AppDbContext> dbFactory, Guid id, CancellationToken ct)
    {
        // A task that cannot be read back is reported with the same code and message as in
        // ExigerLectureAsync.
        var d = await new TachesLectures(dbFactory).DetailAsync(id, ct)
                ?? throw new ErreurMetierException("tache_introuvable", "Cette tâche n'existe plus.");
        return new TacheDetailDto(
            Dto(d.Tache),
            d.Etapes.Select(e => new TacheEtapeDto(e.Id, e.Ordre, e.Libelle, e.CocheeLe, e.CocheePar)).ToList(),
            d.Historique.Select(Dto).ToList());
    }

    /// <summary>Consulter une tâche = l'avoir lue -- exigé sur le serveur, pas volontaire côté
    /// poste : l'accusé de lecture n'est pas un brouillon.</summary>
    public static async Task ExigerLectureAsync(
        Func<AppDbContext> dbFactory, AgentRequest requete, ActeurTache acteur, Guid id, CancellationToken ct)
    {
        // Only employees are checked; the titulaire reads any task without a permission lookup.
        if (!acteur.EstEmploye) return;
        using var db = dbFactory();
        var t = await db.Taches.AsNoTracking().Where(x => x.Id == id)
                        .Select(x => new { x.EmployeSetId, x.Destinataire })
                        .FirstOrDefaultAsync(ct)
                ?? throw new ErreurMetierException("tache_introuvable", "Cette tâche n'existe plus.");

        // Reading is allowed without the Read right when the task is assigned to this employee, or
        // is unassigned and not addressed to the titulaire; any other task requires Taches:Read.
        var etabli = (t.EmployeSetId == acteur.EmployeId)
                     || (t.EmployeSetId is null && t.Destinataire != "titulaire");
        // The permission is checked against the employee id carried by the request, not against
        // the actor built from it.
        if (!etabli) await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, Ressource, "Read", ct);
    }
}
