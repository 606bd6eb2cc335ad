using System.Text.RegularExpressions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>Une tâche prête à être affichée, avec ses libellés prêts pour le balisage XAML.</summary>
public sealed class TacheLigne
{
    public Guid Id { get; init; }
    public string Type { get; init; } = "";
    public string TypeLibelle { get; init; } = "";
    public string Icone { get; init; } = "•";
    public string Titre { get; init; } = "";
    public string? Consigne { get; init; }
    public string Statut { get; init; } = "";
    public string StatutLibelle => StatutsTache.Libelle(Statut);
    public int Priorite { get; init; }
    public string Origine { get; init; } = "";
    public string Destinataire { get; init; } = "";
    public string DestinataireLibelle { get; init; } = "";
    public DateTime CreeLe { get; init; }
    public DateTime ProgrammeeLe { get; init; }
    public DateTime? Echeance { get; init; }
    public DateTime? TermineeLe { get; init; }
    public bool EnRetard { get; init; }
    public bool Programmee { get; init; }
    public string PreuveExigee { get; init; } = "Aucune";
    public int Avancement { get; init; }
    public int EtapesTotal { get; init; }
    public int EtapesCochees { get; init; }
    public IReadOnlyList<EtapeLigne> Etapes { get; init; } = Array.Empty<EtapeLigne>();
    public IReadOnlyList<int> PhotoIds { get; init; } = Array.Empty<int>();

    // --- Affectation ---
    public int? EmployeSetId { get; init; }
    public string? EmployeNom { get; init; }
    public bool AffectationFerme { get; init; }

    // --- Validation / blocage ---
    public bool ValidationAdmin { get; init; }
    public string? MotifBlocage { get; init; }
    public string? DernierMotifRefus { get; init; }
    public int NbRefus { get; init; }

    // --- Relance ---
    public int NiveauRelance { get; init; }
    public DateTime? DerniereRelance { get; init; }

    public bool FermeeParLaBase { get; init; }

    /// <summary>Se ferme d'elle-même quand c'est fait dans le logiciel.</summary>
    public bool FermetureAuto { get; init; }

    // --- Objet lié / compteur ---
    public string? ObjetType { get; init; }
    public string? ObjetId { get; init; }
    public decimal? CompteurInitial { get; init; }
    public decimal? CompteurRestant { get; init; }
    public string? UniteCompteur { get; init; }
    public bool APrendre { get; init; }
    public int? CreeParEmployeId { get; init; }

    /// <summary>Texte d'aide expliquant comment se ferme une tâche à fermeture auto ; null sinon. Pure, testable.</summary>
    public string? FermetureAutoInfo => !FermetureAuto ? null : ObjetType switch
    {
        "Instance" => "Se ferme toute seule quand l'instance est réglée dans DalvoNo (Sorties ▸ Instances).",
        "Session" => "Se ferme toute seule quand la caisse est clôturée (Trésorerie ▸ Journal des caisses).",
        "Fournisseur" => "Se ferme toute seule quand le solde échu du fournisseur est réglé (Fournisseurs ▸ Soldes).",
        _ => Type switch
        {
            "RejetChifaACorriger" => "Se ferme toute seule quand les rejets sont marqués corrigés (CHIFA ▸ Rejets).",
            "RuptureProduit" or "ManquantClient" => "Se ferme toute seule quand les produits sont commandés (Centrale des commandes).",
            "LotPeremptionProche" => "Se ferme toute seule quand les lots sont sortis du stock (retour, périmés).",
            "ReglementationARenseigner" => "Se ferme toute seule quand chaque obligation a sa date (Tâches de l'officine ▸ Réglementation).",
            _ => "Se ferme d'elle-même dès que c'est fait dans le logiciel."
        }
    };

    /// <summary>Échéance en clair (voir <see cref="DateRelative"/>) ou « sans échéance ».</summary>
    public string EcheanceLibelle => Echeance is { } d ? DateRelative(d) : "sans échéance";

    /// <summary>Date en clair : « aujourd'hui / hier / demain HH:mm », sinon « dd/MM HH:mm ». Pure, testable.</summary>
    public static string DateRelative(DateTime d) =>
        d.Date == DateTime.Today ? $"aujourd'hui {d:HH:mm}" :
        d.Date == DateTime.Today.AddDays(-1) ? $"hier {d:HH:mm}" :
        d.Date == DateTime.Today.AddDays(1) ? $"demain {d:HH:mm}" : $"{d:dd/MM HH:mm}";

    /// <summary>Phrase qui va avec <see cref="EcheanceLibelle"/> (« échéance … » ou « sans échéance »). Testable.</summary>
    public string EcheancePhrase => Echeance is not null ? "échéance " + EcheanceLibelle : "sans échéance";

    /// <summary>« En retard de 3 j 2 h » ; null si pas en retard.</summary>
    public string? RetardLibelle
    {
        // Returns null when the task is not marked late, has no deadline, or the stop point is not
        // past the deadline.
        get
        {
            if (!EnRetard || Echeance is not { } e) return null;
            // A task awaiting validation stops its lateness at the declaration time; any other
            // task is measured against the current clock, so the text changes at each refresh.
            var arret = Statut == "AValider" && TermineeLe is { } t ? t : DateTime.Now;
            return arret > e ? "En retard de " + DureeLisible(arret - e) : null;
        }
    }

    /// <summary>« Déclarée … — en attente de validation » pour une tâche à valider.</summary>
    public string? DeclarationLibelle =>
        Statut == "AValider" && TermineeLe is { } t
            ? "Déclarée " + DateRelative(t).Replace("aujourd'hui ", "à ") + " — en attente de validation" +
              (RetardLibelle is null ? "" : " (" + RetardLibelle.Replace("En retard", "en retard") + ")")
            : null;

    /// <summary>Tâche <i>manuelle</i> créée par le titulaire (pas par un employé).</summary>
    public bool EstConsigneDuTitulaire => Type == "Manuelle" && CreeParEmployeId is null;

    /// <summary>Titre affiché quand la tâche est bloquée : la description du blocage, sinon « Bloquée ».</summary>
    public string BlocageTitre => BlocageInfo ?? "Bloquée";

    public string? BlocageInfo { get; init; }

    /// <summary>Libellé du bouton d'ouverture propre à l'objet ou au type, sinon « Ouvrir ».</summary>
    public string OuvrirLibelle => ObjetType switch
    {
        "Instance" => "Ouvrir l'instance",
        "Session" => "Ouvrir la caisse",
        "Fournisseur" => "Ouvrir le fournisseur",
        "Fiche" => "Imprimer la fiche",
        _ => Type switch
        {
            "RejetChifaACorriger" => "Ouvrir les rejets",
            "RuptureProduit" or "ManquantClient" => "Ouvrir la centrale",
            "LotPeremptionProche" => "Ouvrir les lots",
            "ReglementationARenseigner" => "Ouvrir l'échéancier",
            _ => "Ouvrir"
        }
    };

    /// <summary>Déclaration, sinon retard, sinon échéance.</summary>
    public string EcheanceOuRetard => DeclarationLibelle ?? RetardLibelle ?? EcheancePhrase;

    /// <summary>« n° … [· montant] » pour une tâche liée à une instance ; null sinon. Testable.</summary>
    public string? Reference => ObjetType != "Instance" || string.IsNullOrWhiteSpace(ObjetId)
        ? null : "n° " + ObjetId + (MontantConsigne.Match(Consigne?.Split('\n')[0] ?? "") is { Success: true } m ? " · " + m.Groups["m"].Value : "");
    public string ReferencePrefixe => Reference is null ? "" : Reference + " · ";

    /// <summary>La consigne sans son en-tête « Instance n° … du … » quand la référence l'affiche déjà. Pure, testable.</summary>
    public string? ConsigneAffichee
    {
        get
        {
            // The header is removed only when the reference is shown; otherwise the instruction
            // stays whole so the number is not lost.
            if (Reference is null || string.IsNullOrEmpty(Consigne)) return Consigne;
            var m = EnteteInstance.Match(Consigne);
            if (!m.Success) return Consigne;
            var rest = Consigne[m.Length..].TrimStart('\r', '\n', ' ', '.');
            // An instruction that held only the header comes back null rather than an empty
            // string.
            return rest.Length == 0 ? null : rest;
        }
    }

    /// <summary>
    /// Matches only at the start: "Instance n° 123 du 05/03/2024", an optional bracketed part, an
    /// optional dot and spaces.
    /// </summary>
    private static readonly Regex EnteteInstance =
        new(@"^Instance n°\s*\d+ du \d{2}/\d{2}/\d{4}( \([^)\n]*\))?\.?[ \t]*", RegexOptions.CultureInvariant);
    private static readonly Regex MontantConsigne =
        new(@"\((?<m>\d[\d\s.,]*\sDA)\)", RegexOptions.CultureInvariant);

    /// <summary>Avancement lisible : étapes, sinon le reste pour une tâche comptée, sinon pourcentage.</summary>
    public string AvancementLibelle => EtapesTotal > 0 ? $"{EtapesCochees}/{EtapesTotal} étapes"
        : (CompteurInitial ?? 0) > 0 ? $"reste {CompteurRestant:0.##} {UniteCompteur}" : $"{Avancement} %";
    /// <summary>Le même point, en suffixe de la ligne (« · … ») ; vide quand il n'y a ni étapes, ni compteur,
    /// ni avancement saisi. Testable.</summary>
    public string AvancementSuffixe =>
        EtapesTotal <= 0 && (CompteurInitial ?? 0) <= 0 && Avancement <= 0 ? "" : " · " + AvancementLibelle;

    /// <summary>« Haute » / « Urgente » / « Normale ».</summary>
    public string PrioriteLibelle => Priorite switch { 1 => "Haute", 2 => "Urgente", _ => "Normale" };

    public int PiecesPhoto { get; init; }
    public int PiecesVocales { get; init; }

    /// <summary>Durée lisible : « 5 min », « 2 h », « 2 h 30 », « 3 j », « 3 j 2 h ».</summary>
    public static string DureeLisible(TimeSpan d)
    {
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        // Short positive durations show at least "1 min", and negative ones are first raised to
        // zero, so a late task never reads "0 min".
        if (d.TotalMinutes < 60) return $"{Math.Max(1, (int)d.TotalMinutes)} min";
        // Minutes are shown with two digits, e.g. 150 min gives "2 h 30". From 24 h on, days and
        // hours are shown and minutes dropped.
        if (d.TotalHours < 24) return d.Minutes == 0 ? $"{(int)d.TotalHours} h" : $"{(int)d.TotalHours} h {d.Minutes:00}";
        return d.Hours == 0 ? $"{(int)d.TotalDays} j" : $"{(int)d.TotalDays} j {d.Hours} h";
    }
}

/// <summary>Une étape à cocher d'une checklist.</summary>
public sealed class EtapeLigne
{
    public int Id { get; init; }
    public int Ordre { get; init; }
    public string Libelle { get; init; } = "";
    public DateTime? CocheeLe { get; init; }
    public string? CocheePar { get; init; }
    public bool Cochee => CocheeLe.HasValue;
}
