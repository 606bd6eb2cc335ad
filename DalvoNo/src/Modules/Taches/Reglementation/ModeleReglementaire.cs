using DalvoNo.Models;
using DalvoNo.Modules.Taches.Reglementation.Documents;

namespace DalvoNo.Modules.Taches.Reglementation;

/// <summary>
/// Modèle d'une obligation réglementaire : une ligne du catalogue que l'utilisateur règle
/// (périodicité, consigne, destinataire) puis active. Il construit soit une échéance datée,
/// soit une routine récurrente.
/// </summary>
public sealed class ModeleReglementaire
{
    /// <summary>
    /// Code stored on the deadline row; the deadline watcher also uses it to look up a matching
    /// document sheet.
    /// </summary>
    public string Code { get; init; } = "";
    public string Libelle { get; init; } = "";
    public string Categorie { get; init; } = "";
    public IReadOnlyList<string> Etapes { get; init; } = Array.Empty<string>();
    public string Reference { get; init; } = "";
    public string Consigne { get; init; } = "";

    /// <summary>Mode — "Echeance" (date d'échéance) ou "Routine" (récurrence).</summary>
    public string Mode { get; init; } = EcheancesReglementaires.ModeEcheance;
    /// <summary>
    /// Months between two due dates, passed on to the calendar computation and stored on the row;
    /// 12 by default.
    /// </summary>
    public int PeriodiciteMois { get; init; } = 12;

    /// <summary>Vrai si l'obligation a un repère CALENDAIRE fixe (mois et jour).</summary>
    public bool DateFixe { get; init; }
    public int MoisFixe { get; init; }
    public int JourFixe { get; init; }
    /// <summary>
    /// Days before the due date from which the deadline counts as due, stored as is on the built
    /// row.
    /// </summary>
    public int PreavisJours { get; init; } = 30;

    /// <summary>"<c>titulaire</c>" | "<c>preparateur</c>" — la famille de permission qui la porte.</summary>
    public string Destinataire { get; init; } = "titulaire";
    public bool ValidationAdmin { get; init; } = true;

    /// <summary>Pré-remplissage de la preuve exigée : "<c>Aucune</c>" | "<c>Note</c>" | "<c>NoteObligatoire</c>" | "<c>Document</c>".</summary>
    public string PreuveExigee { get; init; } = PreuvesTache.Aucune;

    /// <summary>Échéance par employé : une tâche par employé.</summary>
    public bool ParEmploye { get; init; }

    /// <summary>Création automatique à l'ouverture.</summary>
    public bool AjoutAutomatique { get; init; } = true;

    /// <summary><c>texte</c> | <c>probable</c> | <c>a-confirmer</c> — degré de certitude de la consigne.</summary>
    public string Certitude { get; init; } = CertitudeAConfirmer;
    public const string CertitudeTexte = "texte";
    public const string CertitudeProbable = "probable";
    public const string CertitudeAConfirmer = "a-confirmer";

    /// <summary>Le modèle naît-il actif ? Vrai par défaut.</summary>
    public bool ActifParDefaut { get; init; } = true;

    // Recette récurrente (routines).
    public string Frequence { get; init; } = RecurrencesTaches.Quotidienne;
    /// <summary>
    /// Only read when building a routine, copied unchanged into the recurring task.
    /// </summary>
    public int JoursSemaine { get; init; }
    public int JourDuMois { get; init; } = 1;
    public TimeSpan Heure { get; init; } = new TimeSpan(9, 0, 0);
    public int DureeMinutes { get; init; } = 120;
    public int PrioriteRoutine { get; init; }

    public DateTime? PremiereEcheance(DateTime maintenant)
    {
        // Without a fixed calendar marker (or with a day of zero or less) no first due date can be
        // computed, so the deadline is created undated and is listed by the "to fill in" watcher
        // instead.
        if (!DateFixe || JourFixe <= 0) return null;
        return EcheancesReglementaires.ProchaineDateCalendaire(MoisFixe, JourFixe, PeriodiciteMois, maintenant);
    }

    /// <summary>Construit la ligne en base — employeId null ≡ mode général.</summary>
    public EcheanceReglementaireSet Construire(DateTime maintenant, int? employeId = null, string? employe = null) => new()
    {
        Code = Code,
        EmployeSetId = employeId,
        Libelle = Libelle,
        Categorie = Categorie,
        Reference = Reference,
        Consigne = Consigne,
        Etapes = Etapes.Count == 0 ? null : string.Join("\n", Etapes),
        Mode = Mode,
        ProchaineEcheance = Mode == EcheancesReglementaires.ModeEcheance ? PremiereEcheance(maintenant) : null,
        PeriodiciteMois = PeriodiciteMois,
        DateFixe = DateFixe,
        PreavisJours = PreavisJours,
        Destinataire = Destinataire,
        ValidationAdmin = ValidationAdmin,
        PreuveExigee = PreuveExigee,
        Actif = ActifParDefaut,
        CreeLe = maintenant,
        ModifieLe = maintenant
    };

    /// <summary>
    /// A routine ignores ValidationAdmin from the template and always sets it to false; the
    /// reference is appended to the instruction because the routine row has no field for it.
    /// </summary>
    public TacheRecurrenteSet ConstruireRoutine(DateTime maintenant) => new()
    {
        Titre = Libelle,
        Consigne = Consigne + (string.IsNullOrWhiteSpace(Reference) ? "" : "\nRéférence : " + Reference),
        Frequence = Frequence,
        JoursSemaine = JoursSemaine,
        JourDuMois = JourDuMois,
        Heure = Heure,
        DureeMinutes = DureeMinutes,
        Destinataire = Destinataire,
        Priorite = PrioriteRoutine,
        ValidationAdmin = false,
        PreuveExigee = PreuveExigee,
        Etapes = Etapes.Count == 0 ? null : string.Join("\n", Etapes),
        Actif = ActifParDefaut,
        CreeLe = maintenant,
        ModifieLe = maintenant
    };
}
