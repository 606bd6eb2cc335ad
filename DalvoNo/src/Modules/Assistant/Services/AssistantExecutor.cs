using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Assistant.Corpus;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Assistant.Services;

/// <summary>
/// C'est l'<b>application</b> qui ouvre un écran, jamais le modèle : il ne fait que désigner un
/// identifiant du catalogue fermé. Un écran qu'il invente, ou sur lequel l'employé n'a pas le
/// droit, n'est donc jamais ouvert — le contrôle RBAC est appliqué ici comme partout
/// ailleurs, et non confié à la seule obligeance du modèle.
/// </summary>
public sealed class AssistantExecutor
{
    private readonly CorpusStore            _corpus;
    private readonly ISecurityService       _securite;

    public AssistantExecutor(CorpusStore corpus, ISecurityService securite)
    {
        _corpus    = corpus;
        _securite  = securite;
    }

    /// <summary>Écrans que l'employé courant peut voir ouvrir (transmis au modèle dans le prompt).</summary>
    public IReadOnlyList<EcranDoc> EcransOuvrables() =>
        _corpus.Ecrans.Where(EstOuvrable).ToList();

    /// <summary>
    /// Screens without a view are never offered. A screen with no resource needs no permission;
    /// otherwise the user must hold Read on that resource.
    /// </summary>
    public bool EstOuvrable(EcranDoc ecran) =>
        ecran is not null &&
        !string.IsNullOrWhiteSpace(ecran.Vue) &&
        (string.IsNullOrWhiteSpace(ecran.Ressource) || _securite.CanExecute(ecran.Ressource, "Read"));

    /// <returns>
    /// <c>null</c> si l'écran est ouvert ; sinon la raison, mot pour mot ce que l'assistant
    /// renvoie au pharmacien — jamais silencieuse.
    /// </returns>
    public string? Ouvrir(EcranDoc? ecran)
    {
        // Ouvrir checks everything again, because the identifier comes from the model and may name
        // a screen outside the list it was shown.
        if (ecran is null) return "Écran inconnu.";

        // Retour a l'ecran d'accueil sans navigation de region : c'est PrincipalViewModel
        // qui l'affiche.
        if (ecran.Vue == "AcceuilView")
        {
            // The home screen is handled before the empty-view and permission checks, so it opens
            // without either. If no main view model exists yet, the call does nothing and still
            // returns null.
            Application.Current.Dispatcher.Invoke(
                () => PrincipalViewModel.Current?.AfficherAccueil());
            return null;
        }

        if (string.IsNullOrWhiteSpace(ecran.Vue))
        {
            return $"« {ecran.Libelle} » n'ouvre pas d'écran dans cette version.";
        }

        // This permission check runs even though EcransOuvrables already filtered, because session
        // rights may have changed since the prompt was built.
        if (!string.IsNullOrWhiteSpace(ecran.Ressource) &&
            !_securite.CanExecute(ecran.Ressource, "Read"))
        {
            return $"Vous n'avez pas l'accès à « {ecran.Libelle} » "
                + $"(permission {ecran.Ressource}:Read). Demandez-la au pharmacien.";
        }

        // RegionManager exposé par PrincipalViewModel, et RequestNavigate toujours dans un
        // Dispatcher.Invoke.
        if (PrincipalViewModel.RegionManager is null)
        {
            return "L'application n'est pas encore prête ; réessayez dans un instant.";
        }

        // Navigation happens on the UI thread through Invoke, so this method may be called from a
        // background continuation.
        Application.Current.Dispatcher.Invoke(
            () => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", ecran.Vue));

        return null;
    }
}
