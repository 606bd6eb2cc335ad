/*
 * Describes every kind of task once: its label, icon, action verb, linked resource, default rule
 * settings and threshold wording, all held in TypeTache entries inside the static list Tous.
 * TypesTaches builds a case-insensitive dictionary from that list when the class is first used.
 * Trouver and EstConnu resolve a stored code through that dictionary, and an unknown or null code
 * gets a fresh neutral entry instead of an error. ParRegles filters the same list down to
 * rule-driven kinds. Entry properties are init-only, so their values are fixed inside the object
 * initialisers of Tous.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Un type de tâche : ce qu'il faut savoir sans parler SQL. L'icône se règle ici
/// et s'affiche partout avant le libellé.
/// </summary>
public sealed class TypeTache
{
    /// <summary>
    /// Key of the ParCode lookup, compared ignoring case. Two entries whose codes differ only by
    /// case would make ToDictionary throw while the class initialises. The neutral fallback from
    /// Trouver stores the incoming code here, or "" for null.
    /// </summary>
    public string Code { get; init; } = "";
    /// <summary>
    /// Label shown after the icon. The neutral fallback built by Trouver always uses "Tâche".
    /// </summary>
    public string Libelle { get; init; } = "";
    /// <summary>Icône affichée avant le libellé — réglable ici.</summary>
    public string Icone { get; init; } = "•";
    /// <summary>
    /// Le verbe d'action du titulaire (Read, Corriger, Solder, Fermer…),
    /// propre au type, affiché à côté du libellé du type.
    /// </summary>
    public string Action { get; init; } = "Read";
    /// <summary>Ressource MVVM qui répond à ce type (la porte s'ouvre sur elle) — null = aucune.</summary>
    public string? Ressource { get; init; }
    /// <summary>La tâche se solde d'elle-même quand son état disparaît.</summary>
    public bool FermetureAuto { get; init; }
    /// <summary>Type que les règles des tâches attrapent, quand il est actif dans l'onglet « Automation ».</summary>
    public bool ParRegle { get; init; }
    /// <summary>Type pour lequel le destinataire est désigné tâche par tâche (obligation de l'échéancier).</summary>
    public bool DestinataireParTache { get; init; }
    /// <summary>Type sans seuil du motif — une case « actif » suffit.</summary>
    public bool SansSeuil { get; init; }
    /// <summary>Destinataires par défaut du type.</summary>
    public string DestinatairesParDefaut { get; init; } = "equipe";
    /// <summary>La case de la ligne en un mot (« heures », « rejets »…).</summary>
    public string UniteSeuil { get; init; } = "";
    /// <summary>
    /// Read together with UniteSeuil and SeuilEstUnNombre. It stays 0 when unset, for example on
    /// the SansSeuil entry EcheanceReglementaire. PhraseSeuilPour returns the singular text for any
    /// count below 2, so both 0 and 1 take it. For CaisseNonCloturee, n = 1 gives "Caisse ouverte
    /// depuis plus de {0} heure" and n = 14 gives the plural form. The returned text still carries
    /// {0}, so the caller must format it with the count. When PhraseSeuilSingulier is null, the
    /// plural is returned for every n.
    /// </summary>
    public int SeuilParDefaut { get; init; }
    /// <summary>Formule du motif au pluriel ({0} = seuil).</summary>
    public string? PhraseSeuil { get; init; }
    /// <summary>Singulier d'1 : « {0} jour de retard » (sinon « {0} jours de retard »).</summary>
    public string? PhraseSeuilSingulier { get; init; }

    /// <summary>Formule du motif selon le compte (PhraseSeuilSingulier quand on compte moins de 2).</summary>
    public string? PhraseSeuilPour(int n) =>
        n >= 2 || PhraseSeuilSingulier is null ? PhraseSeuil : PhraseSeuilSingulier;
    /// <summary>Écrit à côté de la case quand 0 est admis (null = jamais 0 admis).</summary>
    public string? SeuilZero { get; init; }
    /// <summary>Le seuil est un nombre d'éléments, non une durée.</summary>
    public bool SeuilEstUnNombre { get; init; }
    /// <summary>Aide de la ligne de réglage : le seuil en clair.</summary>
    public string? AideSeuil { get; init; }
    /// <summary>
    /// Only Manuelle, Routine and the neutral fallback keep this default, because every ParRegle
    /// entry in Tous sets its own value.
    /// </summary>
    public int DelaiRelanceParDefaut { get; init; } = 60;
    /// <summary>
    /// In every entry of Tous, and in these defaults, the escalation delay is larger than the
    /// reminder delay, for example 30 then 120 for CaisseNonCloturee.
    /// </summary>
    public int DelaiEscaladeParDefaut { get; init; } = 240;
    /// <summary>
    /// The grouped kinds, those whose AideSeuil reads "Une tâche groupée", and
    /// ReglementationARenseigner use 1. Per-item kinds such as InstanceChifaEnAttente or
    /// FactureFournisseurEchue allow more.
    /// </summary>
    public int MaxOuvertesParDefaut { get; init; } = 30;
}

/// <summary>
/// Le catalogue des types. Les codes sont stockés (TacheUtilisateur.Type) : ne pas en renommer,
/// en ajouter librement. <see cref="Trouver"/> retombe sur un type neutre pour un code inconnu
/// (sync entrant d'une version plus récente).
/// </summary>
public static class TypesTaches
{
    /// <summary>
    /// These strings are what gets persisted. A renamed constant would make older stored tasks
    /// resolve to the neutral fallback in Trouver. The order here is not the order of Tous, which
    /// puts ReglementationARenseigner last.
    /// </summary>
    public const string Manuelle = "Manuelle";
    public const string Routine = "Routine";
    public const string InstanceChifaEnAttente = "InstanceChifaEnAttente";
    public const string CaisseNonCloturee = "CaisseNonCloturee";
    public const string FactureFournisseurEchue = "FactureFournisseurEchue";
    public const string RejetChifaACorriger = "RejetChifaACorriger";
    public const string RuptureProduit = "RuptureProduit";
    public const string ManquantClient = "ManquantClient";
    public const string LotPeremptionProche = "LotPeremptionProche";
    public const string EcheanceReglementaire = "EcheanceReglementaire";
    public const string ReglementationARenseigner = "ReglementationARenseigner";
    public const string AppelClientChronique = "AppelClientChronique";

    /// <summary>
    /// Holds exactly one entry per constant above, twelve in all. Ten of them set ParRegle;
    /// Manuelle and Routine do not. EcheanceReglementaire and AppelClientChronique lack
    /// FermetureAuto. Only EcheanceReglementaire sets SansSeuil and DestinataireParTache. SeuilZero
    /// appears only on the four duration kinds that admit 0, never on a SeuilEstUnNombre kind.
    /// InstanceChifaEnAttente and ManquantClient share the "Instances" resource. The list order is
    /// the order ParRegles yields.
    /// </summary>
    public static readonly IReadOnlyList<TypeTache> Tous = new List<TypeTache>
    {
        new()
        {
            // Sets only Code, Libelle and Icone. Every flag stays false, Ressource stays null and
            // the delays keep their class defaults, so it differs from the neutral fallback only
            // by its label and icon.
            Code = Manuelle,
            Libelle = "Consigne du titulaire",
            Icone = "✍"
        },
        new()
        {
            Code = Routine,
            Libelle = "Routine",
            Icone = "🔁"
        },
        new()
        {
            Code = InstanceChifaEnAttente,
            Libelle = "Instance CHIFA en attente",
            Icone = "⏳",
            Ressource = "Instances",
            Action = "Read",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "equipe",
            SeuilParDefaut = 24,
            UniteSeuil = "heures",
            PhraseSeuil = "Instance non réglée depuis plus de {0} heures",
            PhraseSeuilSingulier = "Instance non réglée depuis plus de {0} heure",
            SeuilZero = "0 = dès la mise en instance",
            AideSeuil = "Une tâche par instance non réglée depuis plus de N heures (et moins de 90 jours : l'arriéré plus ancien se solde au journal des instances).",
            DelaiRelanceParDefaut = 120,
            DelaiEscaladeParDefaut = 1440,
            MaxOuvertesParDefaut = 30
        },
        new()
        {
            Code = CaisseNonCloturee,
            Libelle = "Caisse non clôturée",
            Icone = "💰",
            Ressource = "JournalCaisses",
            Action = "Fermer",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "titulaire",
            SeuilParDefaut = 14,
            UniteSeuil = "heures",
            PhraseSeuil = "Caisse ouverte depuis plus de {0} heures",
            PhraseSeuilSingulier = "Caisse ouverte depuis plus de {0} heure",
            SeuilZero = "0 = dès l'ouverture",
            AideSeuil = "Session ouverte depuis plus de N heures (et moins de 7 jours). Revient d'abord à l'employé qui l'a ouverte.",
            DelaiRelanceParDefaut = 30,
            DelaiEscaladeParDefaut = 120,
            MaxOuvertesParDefaut = 10
        },
        new()
        {
            Code = FactureFournisseurEchue,
            Libelle = "Facture fournisseur échue (à payer)",
            Icone = "🧾",
            Ressource = "FournisseurFinancials",
            Action = "Solder",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "titulaire",
            SeuilParDefaut = 0,
            UniteSeuil = "jours de retard",
            PhraseSeuil = "Échéance dépassée depuis plus de {0} jours",
            PhraseSeuilSingulier = "Échéance dépassée depuis plus de {0} jour",
            SeuilZero = "0 = dès le jour de l'échéance",
            AideSeuil = "Une tâche par fournisseur dont une part du solde est échue depuis plus de N jours.",
            DelaiRelanceParDefaut = 1440,
            DelaiEscaladeParDefaut = 4320,
            MaxOuvertesParDefaut = 20
        },
        new()
        {
            Code = RejetChifaACorriger,
            Libelle = "Rejets CNAS à corriger",
            Icone = "⛔",
            Ressource = "RejetsChifa",
            Action = "Corriger",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "equipe",
            SeuilParDefaut = 1,
            UniteSeuil = "rejets",
            SeuilEstUnNombre = true,
            PhraseSeuil = "Dès {0} rejets CNAS à corriger",
            PhraseSeuilSingulier = "Dès {0} rejet CNAS à corriger",
            AideSeuil = "Une tâche groupée dès que N rejets attendent leur correction.",
            DelaiRelanceParDefaut = 240,
            DelaiEscaladeParDefaut = 2880,
            MaxOuvertesParDefaut = 1
        },
        new()
        {
            Code = RuptureProduit,
            Libelle = "Produits en rupture",
            Icone = "📉",
            Ressource = "PrincipleProduits",
            Action = "Read",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "equipe",
            SeuilParDefaut = 1,
            UniteSeuil = "produits",
            SeuilEstUnNombre = true,
            PhraseSeuil = "Dès {0} produits vendus ces 30 derniers jours à zéro en stock",
            PhraseSeuilSingulier = "Dès {0} produit vendu ces 30 derniers jours à zéro en stock",
            AideSeuil = "Une tâche groupée dès que N produits vendus ces 30 derniers jours sont à zéro.",
            DelaiRelanceParDefaut = 240,
            DelaiEscaladeParDefaut = 1440,
            MaxOuvertesParDefaut = 1
        },
        new()
        {
            Code = ManquantClient,
            Libelle = "Produits attendus par un client",
            Icone = "🙋",
            Ressource = "Instances",
            Action = "Read",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "equipe",
            SeuilParDefaut = 1,
            UniteSeuil = "produits",
            SeuilEstUnNombre = true,
            PhraseSeuil = "Dès {0} produits attendus par des clients et non commandés",
            PhraseSeuilSingulier = "Dès {0} produit attendu par un client et non commandé",
            AideSeuil = "Une tâche groupée dès que N produits manquants d'instance ne sont pas encore commandés.",
            DelaiRelanceParDefaut = 120,
            DelaiEscaladeParDefaut = 1440,
            MaxOuvertesParDefaut = 1
        },
        new()
        {
            Code = LotPeremptionProche,
            Libelle = "Lots à retirer (péremption)",
            Icone = "📅",
            Ressource = "LotsProchePeremption",
            Action = "Read",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "equipe",
            SeuilParDefaut = 30,
            UniteSeuil = "jours",
            PhraseSeuil = "Lots périmés ou expirant sous {0} jours",
            PhraseSeuilSingulier = "Lots périmés ou expirant sous {0} jour",
            AideSeuil = "Une tâche groupée dès le premier lot en stock périmé ou expirant sous N jours — urgente dès qu'un lot est déjà périmé.",
            DelaiRelanceParDefaut = 1440,
            DelaiEscaladeParDefaut = 4320,
            MaxOuvertesParDefaut = 1
        },
        new()
        {
            Code = EcheanceReglementaire,
            Libelle = "Échéance réglementaire",
            Icone = "📋",
            ParRegle = true,
            DestinataireParTache = true,
            SansSeuil = true,
            DestinatairesParDefaut = "titulaire",
            AideSeuil = "Une tâche par obligation de l'onglet « Réglementation », N jours avant son échéance (préavis réglé ligne par ligne). Le destinataire est celui de l'obligation.",
            DelaiRelanceParDefaut = 2880,
            DelaiEscaladeParDefaut = 10080,
            MaxOuvertesParDefaut = 50
        },
        new()
        {
            Code = AppelClientChronique,
            Libelle = "Appeler un client chronique (renouvellement)",
            Icone = "📞",
            ParRegle = true,
            DestinatairesParDefaut = "equipe",
            SeuilParDefaut = 7,
            UniteSeuil = "jours",
            PhraseSeuil = "Traitement chronique qui s'épuise dans moins de {0} jours",
            PhraseSeuilSingulier = "Traitement chronique qui s'épuise dans moins de {0} jour",
            SeuilZero = "0 = le jour où il s'épuise",
            AideSeuil = "Une tâche par patient CHIFA sous traitement long (60 jours et plus) dont la fiche client porte un téléphone, quand son traitement s'épuise dans moins de N jours (ou s'est épuisé depuis moins de 30 jours) sans nouvelle délivrance.",
            DelaiRelanceParDefaut = 240,
            DelaiEscaladeParDefaut = 2880,
            MaxOuvertesParDefaut = 20
        },
        new()
        {
            Code = ReglementationARenseigner,
            Libelle = "Dates de l'échéancier à renseigner",
            Icone = "🗓",
            FermetureAuto = true,
            ParRegle = true,
            DestinatairesParDefaut = "titulaire",
            SeuilParDefaut = 1,
            UniteSeuil = "dates",
            SeuilEstUnNombre = true,
            PhraseSeuil = "Dès {0} dates d'échéance manquantes",
            PhraseSeuilSingulier = "Dès {0} date d'échéance manquante",
            AideSeuil = "Une tâche au titulaire tant que des obligations actives de l'échéancier n'ont pas de date (sans date, pas de rappel).",
            DelaiRelanceParDefaut = 4320,
            DelaiEscaladeParDefaut = 10080,
            MaxOuvertesParDefaut = 1
        }
    };

    /// <summary>
    /// Must stay declared after Tous, because static field initialisers run in textual order.
    /// Placed earlier, it would call ToDictionary on a null list and the class would fail to
    /// initialise. OrdinalIgnoreCase makes "manuelle" resolve to the Manuelle entry.
    /// </summary>
    private static readonly Dictionary<string, TypeTache> ParCode =
        Tous.ToDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Never returns null. A known code, matched ignoring case, returns the shared catalogue
    /// instance; anything else returns a new object on each call.
    /// </summary>
    public static TypeTache Trouver(string? code)
    {
        // The null test comes first because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key.
        if (code is not null && ParCode.TryGetValue(code, out TypeTache? type))
            return type;
        // For example, Trouver("Inventaire") yields Code "Inventaire", Libelle "Tâche", ParRegle
        // false and Ressource null, and Trouver(null) yields Code "". Action "Read" and the delays
        // 60, 240 and 30 come from the TypeTache defaults.
        return new TypeTache { Code = code ?? "", Libelle = "Tâche", Icone = "•" };
    }

    /// <summary>
    /// The only way to tell a catalogue entry from the fallback, since Trouver returns an object
    /// either way. It uses the same ignore-case comparison, so "routine" counts as known and null
    /// does not.
    /// </summary>
    public static bool EstConnu(string? code) => code is not null && ParCode.ContainsKey(code);

    /// <summary>Les types que l'onglet « Automation » peut régler un par un.</summary>
    public static IEnumerable<TypeTache> ParRegles => Tous.Where(t => t.ParRegle);
}
