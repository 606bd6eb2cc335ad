/*
 * Defines the data contract between the portal, the agent and PharmaML as immutable records for
 * requests, responses, heartbeats, snapshot pushes and AI calls, with no behaviour of their own. A
 * response is matched to its request through the shared CorrelationId, and payloads stay opaque
 * JSON strings. ReponsesVolumineuses holds the size constants: SeuilOctets is 256 * 1024 = 262,144
 * bytes and MaxOctets is 48 * 1024 * 1024 = 50,331,648 bytes. Chemin writes the GUID in hyphenated
 * "D" form, so 0f8fad5b-d9cb-469f-a165-70867728950e gives
 * "/api/agent/v1/reponses/0f8fad5b-d9cb-469f-a165-70867728950e". AgentMethodPermissions decides
 * which method names need an EmployeId.
 */
using System.Text.Json;

namespace DalvoNo.Portal.Contracts.Agent;

/// <summary>
/// Contrat messages metier Portail &lt;-&gt; Agent &lt;-&gt; PharmaML.
/// </summary>
/// <remarks>
/// SEULEMENT les <c>record</c> de transport — AUCUNE
/// logique, AUCUN handler, AUCUN poste de travail concret.
/// Garde-fous :
/// <list type="bullet">
///   <item>tout message embarque <c>SchemaVersion</c> ;</item>
///   <item>les enums restent ouvertes (valeurs extensibles) ;</item>
///   <item><c>PayloadJson</c> (resultat assaini) reste une
///   <c>string</c> : c'est un RESULTAT OPAQUE assaini cote Agent (jamais un
///   brut), pas une donnee typee transitant par le contrat
///   (voir <see cref="JsonElement"/> pour les donnees typees).</item>
/// </list>
/// Les methodes exigeant un employe sont listees dans
/// <see cref="AgentMethodPermissions"/>.
/// </remarks>
/// <param name="CorrelationId">
/// Identifiant de correlation client (GUID genere par le
/// portail ; rejeu idempotent cote Request).
/// </param>
/// <param name="Method">
/// Methode metier de l'espace <c>/api/agent/v1/</c> distinct (aucun
/// conflit avec /api/sessions/, /api/output/, /api/results/).
/// OUVERTE : chaine libre.
/// </param>
/// <param name="SchemaVersion">
/// Version du contrat (refus si incompatible).
/// </param>
/// <param name="PayloadJson">
/// Charge specifique a la methode — RESULTAT OPAQUE assaini cote Agent
/// (jamais un brut).
/// </param>
/// <param name="EmployeId">
/// Acteur metier. Null = heartbeat / auth applicative.
/// </param>
/// <param name="SessionSetId">
/// Id de session portail. Null
/// pour les messages hors-session (heartbeat notamment).
/// </param>
/// <param name="OperationId">
/// Cle d'idempotence pour les methodes mutatrices. Null pour les lectures.
/// </param>
public partial record AgentRequest(
    Guid CorrelationId,
    string Method,
    int SchemaVersion,
    string PayloadJson,
    long? EmployeId = null,
    long? SessionSetId = null,
    string? OperationId = null);

/// <summary>
/// Reponse metier Agent -&gt; Portail.
/// </summary>
/// <remarks>
/// <c>Status</c> ∈ {Succes, Echec, Queued}
/// (<see cref="AgentReponseStatuts"/>).
/// <c>PayloadJson</c> = resultat
/// OPAQUE <strong>assaini</strong> cote Agent
/// <strong>OU reference stockee</strong> ; le champ <c>PayloadHorsBande</c>
/// (default false, additif non-breaking) signale que l'Agent a stocke TOUT le
/// payload et n'a pose dans PayloadJson qu'un descripteur minimal.
/// </remarks>
public record AgentResponse(
    Guid CorrelationId,
    string Status,
    string? ErrorCode = null,
    string? PayloadJson = null,
    string? AgentVersion = null,
    bool PayloadHorsBande = false);

/// <summary>
/// Constantes partagees des reponses volumineuses Agent -> portail.
/// </summary>
/// <remarks>
/// Les reponses &lt; <see cref="SeuilOctets"/> restent
/// inline. Les reponses plus grandes sont envoyees vers l'endpoint portail
/// de l'espace Agent distinct (aucun conflit avec /api/sessions, /api/output
/// ou /api/results).
/// </remarks>
public static class ReponsesVolumineuses
{
    /// <summary>
    /// Seuil au-dela duquel une reponse part par upload binaire.
    /// </summary>
    public const int SeuilOctets = 256 * 1024;

    /// <summary>
    /// Borne de securite Agent/Portail pour les payloads streames.
    /// </summary>
    public const int MaxOctets = 48 * 1024 * 1024;

    /// <summary>
    /// Construit le chemin relatif d'upload volumineux pour une correlation.
    /// </summary>
    public static string Chemin(Guid correlationId) => $"/api/agent/v1/reponses/{correlationId:D}";
}

/// <summary>
/// Permissions metier par methode surfaceable au portail via Agent.
/// </summary>
/// <remarks>
/// Liste blanche : ajouter un cas ici = etendre la liste blanche agent de
/// securite.
/// </remarks>
public static class AgentMethodPermissions
{
    /// <summary>
    /// True pour les methodes dont l'effet relaie une action
    /// d'employe (attestation PC seule insuffisante, <c>EmployeId</c>
    /// obligatoire).
    /// </summary>
    public static bool ExigeEmploye(string methode)
    {
        // The switch compares whole strings exactly and is case-sensitive, and every name not
        // listed falls to the discard arm and returns false. For example, "commande.creer" returns
        // true, while "Commande.creer", "commande.creer " with a trailing space, or an unknown
        // "commande.lire" return false. A null argument also reaches the discard arm and returns
        // false without throwing, because constant string patterns never match null. Making a new
        // method require EmployeId therefore means adding its exact name as another "or"
        // alternative. Otherwise it is treated as not relaying an employee action.
        return methode switch
        {
            "inventaire.validerComptage"
                or "vente.libre.creer"
                or "commande.creer"
                or "commande.transmettre"
                or "commande.statut"
                or "commande.supprimer"
                or "commande.entree.lier"
                or "commande.entree.delier"
                or "commande.bonus.reporter"
                or "commandeClient.statut"
                or "produit.provisionnerPhoto"
                or "facture.extraire"
                or "facture.analyser"
                or "facture.creerEntree"
                // Détail fiche + sous-fonctions + tâches
                or "instance.modifier"
                or "instance.noteVocaleAjouter"
                or "instance.noteVocaleSupprimer"
                or "client.noteAjouter"
                or "client.noteSupprimer"
                or "client.noteVocaleAjouter"
                or "client.noteVocaleSupprimer"
                or "taches.geste"
                or "taches.creer"
                or "caisse.ouvrirTiroir"
                or "caisse.operationAjouter"
                or "caisse.operationAnnuler"
                or "commandeClient.creer"
                or "produits.provisionnerLot"
                or "produits.provisionnerLotRelaye"
                or "instance.creer"
                // Echange en ligne — traites Agent
                or "echangeEnLigne.accepter"
                or "echangeEnLigne.refuser"
                or "boutique.commande.statut"
                or "boutique.vitrine.publier"
                // Module employes / RH.
                or "employe.enregistrer"
                or "employe.supprimer"
                or "employe.role"
                or "employe.exceptions"
                // Module gestions & prédictions
                or "produitManquant.commande"
                or "besoin.marquerCommande"
                // Module Gestion RH (additif).
                or "role.enregistrer"
                or "role.supprimer"
                or "conge.enregistrer"
                or "conge.supprimer"
                or "fichePaie.enregistrer"
                or "fichePaie.supprimer"
                or "jourTravail.enregistrer"
                or "jourTravail.supprimer"
                or "lot.ajusterQte"
                or "lot.fauxStock"
                or "lot.modifierLigne"
                // Module administration — préférences de notification (additif).
                or "notificationRegles.enregistrer"
                // Module entrées — clôture session (additif).
                or "entree.cloturer"
                // Module sécurité — blocage de vente (additif).
                or "blocageVente.enregistrer"
                or "blocageVente.lever" => true,
            _ => false,
        };
    }
}

/// <summary>
/// Heartbeat/auth Agent.
/// </summary>
/// <remarks>
/// Envoye a l'installation + periodiquement.
/// </remarks>
/// <param name="AgentVersion">
/// Version Agent (detection obsolescence).
/// </param>
/// <param name="HeureUtc">
/// Horodatage Agent pose a l'envoi (<c>DateTime.UtcNow</c>).
/// </param>
public record AgentHeartbeat(string AgentVersion, DateTime HeureUtc);

/// <summary>
/// Snapshot referentiel push (Agent -&gt; Portail).
/// </summary>
/// <remarks>
/// Encapsule le JSON referentiel deja PUSH par le canal
/// Agent existant sous une enveloppe typee.
/// </remarks>
/// <param name="Kind">
/// Type de snapshot.
/// </param>
/// <param name="PayloadJson">
/// Charge JSON opaque (id-only, pseudonymise).
/// </param>
/// <param name="GenereLeUtc">
/// Horodatage de generation du snapshot (fraicheur).
/// </param>
public record SnapshotPush(
    string Kind,
    string PayloadJson,
    DateTime GenereLeUtc);

/// <summary>
/// Requete IA canalisee Agent -&gt; PharmaML (<c>ChatGptClient</c>).
/// </summary>
/// <remarks>
/// Le Portail NE detient JAMAIS la cle API IA :
/// il sollicite l'Agent qui invoque le client IA existant.
/// <list type="bullet">
///   <item><c>ImagesRef</c> : chemin de l'image deja stockee cote PharmaML
///   — <c>null</c> pour un appel texte pur.</item>
///   <item><c>Model</c> : null = modele par defaut du client IA.</item>
///   <item><c>JsonStrict</c> : <c>true</c> = la reponse est contrainte a du
///   JSON parseable — le parsing NE SE FAIT PAS cote Agent : l'Agent renvoie
///   le texte brut, le PORTAIL parse.</item>
/// </list>
/// </remarks>
/// <param name="Operation">Informative pour journal (e.g. scanIA_image).</param>
public record AgentIaRequest(
    string Prompt,
    string? ImagesRef = null,
    string? Model = null,
    bool JsonStrict = false,
    string? Operation = null,
    IReadOnlyList<ImageScanDto>? Images = null);

/// <summary>
/// R&#233;ponse IA canalis&#233;e Agent -&gt; Portail (<c>ChatGptClient</c>).
/// </summary>
/// <param name="Texte">
/// Texte brut renvoye par le service externe — le portail
/// parse le JSON quand <c>JsonStrict</c> a ete demande ; volume opaque,
/// jamais logue.
/// </param>
public record AgentIaResponse(string Texte);
