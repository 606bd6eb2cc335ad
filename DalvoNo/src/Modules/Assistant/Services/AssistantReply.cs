using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Modules.Assistant.Services;

/// <summary>
/// Ce que <c>AIService.AnalyzeInvoiceAsync&lt;T&gt;</c> renvoie pour l'assistant. Les clés JSON
/// ci-dessous DOIVENT correspondre mot pour mot au bloc <c>{ "reponse": ... }</c> du prompt de
/// <c>AssistantConversation.ConstruirePrompt</c>.
/// </summary>
public sealed class AssistantReply
{
    /// <summary>La réponse en langage naturel à afficher dans le panneau.</summary>
    [JsonPropertyName("reponse")]
    public string? Reponse { get; set; }

    /// <summary>Identifiants des procédures réellement utilisées pour répondre (citation).</summary>
    [JsonPropertyName("procedures")]
    public List<string>? Procedures { get; set; }

    /// <summary>
    /// Identifiant d'un écran du catalogue fermé à proposer au pharmacien, ou
    /// <c>null</c>. Ce n'est pas un nom de Type : le mapping reste dans le code de
    /// l'assistant, jamais dans le modèle.
    /// </summary>
    [JsonPropertyName("ecran_a_ouvrir")]
    public string? EcranAOuvrir { get; set; }

    /// <summary>Vrai si la question est une vraie demande sur l'activité, mais hors documentation.</summary>
    [JsonPropertyName("hors_documentation")]
    public bool HorsDocumentation { get; set; }

    /// <summary>
    /// Vrai si la question n'a rien à voir avec DalvoNo ni avec l'activité de l'officine
    /// (météo, actualité, culture générale, maths, code, conseil médical…).
    /// Le message affiché alors est la constante <see cref="AssistantScope.MessageHorsPerimetre"/>.
    /// </summary>
    [JsonPropertyName("hors_sujet")]
    public bool HorsSujet { get; set; }

    /// <summary>
    /// Requête de données demandée au programme. Quand elle est renseignée, <c>reponse</c> doit
    /// être vide : le modèle ne formule pas encore, il nous dit ce qu'il lui faut. C'est le
    /// programme qui lit la base, puis qui renvoie des <b>faits</b> au modèle pour les mettre en
    /// forme — le modèle ne calcule jamais un chiffre.
    /// </summary>
    [JsonPropertyName("requete")]
    public RequeteDemandee? Requete { get; set; }

    /// <summary>
    /// Tâche à confier à un employé, quand l'utilisateur en a exprimé une. Ce n'est qu'une
    /// proposition : elle n'est créée qu'après confirmation de l'utilisateur.
    /// </summary>
    [JsonPropertyName("tache_a_creer")]
    public TacheProposeeIA? TacheACreer { get; set; }
}

/// <summary>
/// Tâche telle que le modèle la propose, AVANT tout contrôle : <c>pour</c> est le
/// prénom/nom de l'employé tel qu'il apparaît dans la liste fournie au modèle,
/// ou le mot <c>equipe</c> ou <c>titulaire</c>. <c>priorite</c> : 0 normale, 1 haute,
/// 2 urgente (défaut 0). <b>echeance</b> : <c>yyyy-MM-dd HH:mm</c> ou absente.
/// </summary>
public sealed class TacheProposeeIA
{
    /// <summary>Titre court de la tâche (impératif).</summary>
    [JsonPropertyName("titre")]
    public string? Titre { get; set; }

    /// <summary>Consigne détaillée (facultative).</summary>
    [JsonPropertyName("consigne")]
    public string? Consigne { get; set; }

    /// <summary>« Prénom Nom » d'un employé de la liste, « equipe » ou « titulaire ».</summary>
    [JsonPropertyName("pour")]
    public string? Pour { get; set; }

    /// <summary>Échéance « yyyy-MM-dd HH:mm », ou null si aucune.</summary>
    [JsonPropertyName("echeance")]
    public string? Echeance { get; set; }

    /// <summary>Priorité : 0 normale, 1 haute, 2 urgente.</summary>
    [JsonPropertyName("priorite")]
    public int Priorite { get; set; }

    /// <summary>Étapes de la checklist, dans l'ordre (facultatives).</summary>
    [JsonPropertyName("etapes")]
    public List<string>? Etapes { get; set; }
}

/// <summary>Une demande de lecture en base, formulée par le modèle.</summary>
public sealed class RequeteDemandee
{
    /// <summary>Identifiant du catalogue fermé (p. ex. <c>stock.solde</c>).</summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Paramètres, toujours en texte : leur conversion en type réel se fait dans la requête
    /// du catalogue, qui sert ainsi de validation.
    /// </summary>
    [JsonPropertyName("parametres")]
    public Dictionary<string, string>? Parametres { get; set; }
}
