using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Assistant.Corpus;
using DalvoNo.Modules.Assistant.Data;

namespace DalvoNo.Modules.Assistant.Services;

/// <summary>
/// Le <b>sens</b> d'une réponse du modèle, tiré de ses champs — jamais du seul texte.
/// Le modèle ne fournit que des faits (<see cref="ResultatDonnees"/>, <see cref="EcranDoc"/>,
/// <see cref="AssistantReply.TacheACreer"/>, les identifiants de procédure) et ses drapeaux ;
/// le message affiché hors périmètre est une constante du programme.
/// </summary>
public static class AssistantScope
{
    /// <summary>Le message fixe, source unique, adressé à l'employé au « vous ».</summary>
    public const string MessageHorsPerimetre =
        "Je ne réponds qu'aux questions sur DalvoNo : comment utiliser un écran, une procédure " +
        "de l'officine, ou un chiffre de la pharmacie. Posez-moi par exemple « comment faire un " +
        "avoir ? », « où voir les créances échues ? » ou « combien j'ai de paracétamol en stock ? ».";

    /// <summary>
    /// Vrai si la réponse est <b>hors périmètre</b> : le modèle l'a signalée hors sujet, ou bien,
    /// sans la dire hors documentation, elle ne porte aucun fait — ni procédure citée ou trouvée,
    /// ni donnée, ni écran, ni tâche proposée.
    /// </summary>
    public static bool EstHorsPerimetre(
        AssistantReply reponse,
        IReadOnlyCollection<ProcedureDoc> proceduresCitees,
        IReadOnlyCollection<ProcedureDoc> sourcesTrouvees,
        ResultatDonnees? donnees,
        EcranDoc? ecranPropose,
        bool tacheProposee = false)
    {
        // A null reply is never classed as out of scope; the calling error path handles it.
        if (reponse is null) return false;
        if (reponse.HorsSujet) return true;      // le modèle le dit lui-même
        // A reply that is only missing from the documentation is a valid question, so the fixed
        // out-of-scope message must not replace its text.
        if (reponse.HorsDocumentation) return false; // il dit « pas dans la doc » : ce n'est pas le périmètre

        // Retrieved sources count as useful even when none is cited, so an on-topic question that
        // found documentation is not rejected.
        bool utile = proceduresCitees.Any() || sourcesTrouvees.Any()
                     || donnees is not null || ecranPropose is not null;

        // Une tâche proposée compte aussi : elle reste à confirmer avant tout enregistrement.
        return !(utile || tacheProposee);
    }
}
