using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Postes;

/// <summary>
/// Contexte du poste courant, tel que fixé par le shell après son `InitializeAsync`.
/// Évite aux VMs d’aller re-charger la liste des postes par leur propre repository : elles
/// consomment ce qui a déjà été décidé, ce qui est plus simple et évite les divergences.
///
/// <para>
/// `Poste` peut être null à deux occasions : le shell n’a pas encore fini son init, ou
/// l’utilisateur n’a pas encore choisi son poste (premier démarrage). Le poste courant est celui
/// dont le <see cref="PosteSet.NumeroSerie"/> correspond au disque système.
/// </para>
/// </summary>
public static class PosteContext
{
    public static PosteSet? Poste { get; private set; }

    /// <summary>Id à écrire dans les clés de synchro `PosteId` : `Poste.PosteCaisseId ?? Poste.Id`.
    /// Tant que le poste n’est rattaché à aucune caisse, c’est son propre id qui sert de clé ;
    /// dès que `PosteCaisseId` est non-null, il prime.</summary>
    public static int? CaissePosteId => Poste?.PosteCaisseId ?? Poste?.Id;

    /// <summary>Vrai quand le poste courant est rattaché à une caisse.</summary>
    public static bool IsRattache => Poste is not null && Poste.PosteCaisseId.HasValue;

    /// <summary>La caisse réellement utilisée :
    /// `Poste.PosteCaisse` quand `PosteCaisseId` est non-null, sinon `Poste` lui-même (poste
    /// autonome, ex. mono-PC gérant sa propre session).</summary>
    public static PosteSet? CaissePoste => IsRattache ? Poste?.PosteCaisse : Poste;

    /// <summary>Nom de cette caisse pour l'affichage — distinct de <c>Poste.NomCaisse</c>, restée
    /// vide sur une base poste pur.</summary>
    public static string NomCaisseEffective =>
        CaissePoste?.NomCaisse is { } n && !string.IsNullOrWhiteSpace(n) ? n : "—";

    /// <summary>
    /// Émis quand <see cref="Set"/> fixe le poste courant, ou quand <see cref="Refresh"/> le
    /// relâche sans en retrouver un.
    /// </summary>
    public static event EventHandler? Change;

    /// <summary>
    /// Identifie le poste courant en recoupant le SN du disque système avec la liste fournie, et
    /// résout sa caisse (auto-référent si `PosteCaisseId` est null). Un nouvel appel qui retrouve
    /// le poste écrase la décision précédente.
    /// </summary>
    public static void Set(IEnumerable<PosteSet> postes, string numeroSerie)
    {
        // Each early return below keeps the previously chosen workstation and raises no Change
        // event.
        if (postes is null) return;
        // Materialised once because the list is scanned twice, for the workstation and then for
        // its till.
        var liste = postes.ToList();
        if (liste.Count == 0) return;
        // Exact, case-sensitive match; if several records share the serial, the first in
        // enumeration order wins.
        var courant = liste.FirstOrDefault(p => p.NumeroSerie == numeroSerie);
        if (courant is null) return;
        // The till is looked up in the same list, so PosteCaisse stays null when the target id is
        // not among the records passed in.
        if (courant.PosteCaisseId is int cible)
            courant.PosteCaisse = liste.FirstOrDefault(p => p.Id == cible);
        Poste = courant;
        Change?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Variante pour les modules tiers (Reglements, Sync, Backup…) : charge la liste via le repo
    /// puis recoupe. À déclencher au premier accès d’une VM. No-op si le contexte est déjà peuplé.
    /// </summary>
    public static void EnsureLoaded(DalvoNo.Core.DataAccess.Repository<PosteSet, int>? repository)
    {
        // Once a workstation is set, nothing is reloaded; Refresh is the way to force a reload.
        if (Poste is not null || repository is null) return;
        try
        {
            // Reads every workstation record synchronously on the caller's thread.
            Set(repository.GetAll(), global::DalvoNo.Core.Utils.Helpers.NumeroSerieDisque);
        }
        catch { /* DB indispo / table absente : on tolère, les VMs restent utilisables */ }
    }

    /// <summary>
    /// Relâche puis recharge depuis la base. `EnsureLoaded` ne recharge rien une fois le contexte
    /// peuplé : sur le poste qu’on vient de fermer, `IsCloture` resterait périmé pour tout le
    /// reste de la session.
    /// </summary>
    public static void Refresh(DalvoNo.Core.DataAccess.Repository<PosteSet, int>? repository)
    {
        // Cleared first so EnsureLoaded does not return early on the stale value.
        Poste = null;
        EnsureLoaded(repository);
        // Aucun poste retrouvé : Set n’a rien notifié, on signale ici que le contexte est vide.
        if (Poste is null) Change?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Remet le contexte dans son état vierge.</summary>
    public static void Reset() => Poste = null;
}
