/*
 * Holds the fixed catalogue of screen-specific permission actions and lookups over it. `All`
 * returns every (resource, action) pair in declaration order. `Actions` filters one resource's
 * actions, and `Label` finds the display label of one pair. Both compare case-insensitively, and
 * `Label` returns null when no row matches. The Resource/Action strings given to `AppCommand` and
 * its gated actions in the screens, for example ("ClientsCredit", "SolderCarte"), appear here with
 * the same spelling.
 */
namespace DalvoNo.Modules.Employes.Roles;

/// <summary>
/// Les actions propres à un écran, hors lecture/ajout/modification/suppression : celles que les
/// écrans exigent (<c>ICriticalActionGate.RequireAsync</c>) et que les rôles par défaut accordent.
/// </summary>
public static class CustomPermissionActions
{
    /// <summary>
    /// Action names repeat across resources: "Fusionner" appears under Clients, Fournisseurs and
    /// others. A lookup therefore always needs the resource too. For example, `Actions("clients")`
    /// returns AjusterSolde, Fusionner and GererRelations, and `Label("clients", "fusionner")`
    /// returns "Fusionner des fiches". If a pair were listed twice, `All` would return it twice and
    /// `Label` would take the first label.
    /// </summary>
    private static readonly (string Resource, string Action, string Libelle)[] Catalogue =
    {
        ("Clients", "AjusterSolde", "Ajuster le solde"),
        ("Clients", "Fusionner", "Fusionner des fiches"),
        ("Clients", "GererRelations", "Gérer les relations familiales"),
        ("ClientsCredit", "Verser", "Verser sur le crédit"),
        ("ClientsCredit", "Solder", "Solder le crédit du client"),
        ("ClientsCredit", "SolderCarte", "Solder le crédit de la carte"),
        ("ClientsCredit", "SolderFamille", "Solder le crédit de la famille"),
        ("EntreeFournisseurJournal", "ImporterFacture", "Importer une facture"),
        ("EntreeFournisseurJournal", "ModifierEcheance", "Modifier l'échéance"),
        ("FactureChifa", "Importer", "Importer"),
        ("Fournisseurs", "Fusionner", "Fusionner des fiches"),
        ("Inventaires", "Valider", "Valider"),
        ("Inventaires", "Cloturer", "Clôturer"),
        ("JournalCaisses", "Ouvrir", "Ouvrir une session"),
        ("JournalCaisses", "Fermer", "Clôturer une session"),
        ("JournalCaisses", "Recloturer", "Re-clôturer une session"),
        ("JournalOperationsCaisse", "Annuler", "Annuler une opération"),
        ("JournalVenteChifa", "RemettreEnInstance", "Remettre en instance"),
        ("JournalVentes", "OuvrirTiroir", "Ouvrir le tiroir-caisse"),
        ("Lots", "Ajuster", "Ajuster le stock"),
        ("Lots", "FauxStock", "Déclarer un faux stock"),
        ("Lots", "ModifierLigne", "Modifier un lot"),
        ("Ordonnancier", "Annuler", "Annuler"),
        ("Ordonnancier", "Configurer", "Configurer"),
        ("Ordonnancier", "CreerClient", "Créer un client"),
        ("Parametres", "Restaurer", "Restaurer une sauvegarde"),
        ("PharmaciesPartenaires", "Fusionner", "Fusionner des fiches"),
        ("Postes", "Fusionner", "Fusionner des postes"),
        ("PrincipleProduits", "Fusionner", "Fusionner des produits"),
        ("RejetsChifa", "Enregistrer", "Enregistrer un rejet"),
        ("RejetsChifa", "Corriger", "Corriger un rejet"),
        ("TransfertInterdepotJournal", "Annuler", "Annuler un transfert"),
    };

    /// <summary>Chaque couple (ressource, action) du catalogue.</summary>
    public static IEnumerable<(string Resource, string Action)> All()
        => Catalogue.Select(c => (c.Resource, c.Action));

    /// <summary>Les actions propres d'une ressource.</summary>
    public static IEnumerable<string> Actions(string resource)
        => Catalogue.Where(c => string.Equals(c.Resource, resource, StringComparison.OrdinalIgnoreCase)).Select(c => c.Action);

    /// <summary>Le libellé d'une action propre ; null pour une action qui n'en est pas une.</summary>
    public static string? Label(string resource, string action)
        => Catalogue.Where(c => string.Equals(c.Resource, resource, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Action, action, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Libelle).FirstOrDefault();
}
