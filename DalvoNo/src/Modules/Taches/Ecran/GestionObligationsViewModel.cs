/*
 * Wraps one regulatory obligation record as an editable row, and groups rows into the screen's
 * sections. The constructor copies the record into backing fields without notifying. It then sets
 * _charge, so later setter changes mark the row modified and call the owner's callback. Courante()
 * rebuilds a full record from Source plus the edited values, and Etat, Niveau, DebutRappel and
 * RappelCourt are all computed from it and the current time. GroupeObligations picks a glyph from
 * the section name and counts the rows whose Niveau is "depassee".
 */
using System.Windows;
using Prism.Mvvm;
using DalvoNo.Models;
using DalvoNo.Modules.Taches.Reglementation;

namespace DalvoNo.Modules.Taches.Ecran;

/// <summary>Une ligne de l'écran des obligations.</summary>
public sealed class ObligationLigne : BindableBase
{
    /// <summary>L'enregistrement tel qu'il en fut tiré, pour le comparer au moment de l'enregistrement.</summary>
    public EcheanceReglementaireSet Source { get; }

    public int Id { get; }
    public string Libelle { get; }
    public string Categorie { get; }
    public string? Reference { get; }
    public bool AReference => !string.IsNullOrWhiteSpace(Reference);
    public string Certitude { get; }
    public bool AConfirmer { get; }
    public bool EstRoutine { get; }
    public bool EstEcheance => !EstRoutine;

    /// <summary>Ce que la routine suit, en une phrase — elle n'a pas d'échéance à montrer.</summary>
    public string? RoutineDescription { get; }
    public bool PeutSupprimer { get; }

    /// <summary>Son texte de référence est connu de l'application.</summary>
    public bool ADocument => Reglementation.Documents.DocumentsReglementaires.Existe(Source.Code);

    /// <summary>Le nom du document de référence.</summary>
    public string NomDocument => Reglementation.Documents.DocumentsReglementaires.Nom(Source.Code);
    public string? DerniereRealisation { get; }
    public bool ADerniereRealisation => DerniereRealisation is not null;
    public IReadOnlyList<OptionTache<int>> Periodicites { get; }
    public IReadOnlyList<OptionTache<string>> Destinataires { get; }

    /// <summary>
    /// Supplied by the owner and called after every edit made once loading is done, never during
    /// construction.
    /// </summary>
    private readonly Action _surModification;
    private bool _charge;
    private bool _modifiee;

    public ObligationLigne(
        EcheanceReglementaireSet e,
        string? employe,
        string? routine,
        IReadOnlyList<OptionTache<int>> periodicites,
        IReadOnlyList<OptionTache<string>> destinataires,
        Action surModification)
    {
        Source = e;
        _surModification = surModification;

        // A null result means the code is not in the catalogue. The row then reads "ajoutée par
        // l'officine", AConfirmer is false, and PeutSupprimer is true, because null does not match
        // the AjoutAutomatique pattern.
        var modele = CatalogueReglementaire.Trouver(e.Code);

        Id = e.Id;
        // Les tâches par employé portent le même nom d'une fiche à l'autre : l'employé sert à les distinguer.
        Libelle = employe is null ? e.Libelle : $"{e.Libelle} — {employe}";
        Categorie = e.Categorie;
        Reference = e.Reference;
        Certitude = modele is null
            ? "ajoutée par l'officine"
            : CatalogueReglementaire.LibelleCertitude(modele.Certitude);
        // True only when a catalogue entry exists and its Certitude is exactly "a-confirmer".
        AConfirmer = modele is { Certitude: "a-confirmer" };
        EstRoutine = !EcheancesReglementaires.EstEcheance(e);
        RoutineDescription = routine;
        // Un élément ajouté automatiquement par le catalogue peut être éteint, jamais effacé.
        PeutSupprimer = modele is not { AjoutAutomatique: true };
        DerniereRealisation = e.DerniereRealisation is { } r ? $"Dernière réalisation : {r:dd/MM/yyyy}" : null;
        Periodicites = periodicites;
        Destinataires = destinataires;

        _actif = e.Actif;
        _echeance = e.ProchaineEcheance;
        // When no offered option has the stored period, a new option is built for it. That keeps
        // the record's value selected and labelled even though it is absent from the Periodicites
        // list.
        _periodicite = periodicites.FirstOrDefault(p => p.Valeur == e.PeriodiciteMois)
                       ?? new OptionTache<int>
                       {
                           Valeur = e.PeriodiciteMois,
                           Libelle = EcheancesReglementaires.LibellePeriodicite(e.PeriodiciteMois)
                       };
        _preavis = e.PreavisJours;
        // Falls back to the first option when the stored recipient is not offered, and to null
        // when the list is empty.
        _destinataire = destinataires.FirstOrDefault(o => o.Valeur == e.Destinataire)
                        ?? destinataires.FirstOrDefault();
        _notes = e.Notes;

        // Set last, because the fields above are assigned directly. From here on, every setter
        // change counts as a user edit.
        _charge = true;
    }

    /// <summary>
    /// Only ever set to true by Marquer; a caller can reset it through the setter after saving.
    /// </summary>
    public bool Modifiee
    {
        get => _modifiee;
        set => SetProperty(ref _modifiee, value);
    }

    /// <summary>
    /// Etat and Niveau are raised on every change because both depend on several fields. Before
    /// _charge is set, only notifications go out: no flag, no callback.
    /// </summary>
    private void Marquer(params string[] proprietes)
    {
        foreach (var p in proprietes) RaisePropertyChanged(p);
        RaisePropertyChanged(nameof(Etat));
        RaisePropertyChanged(nameof(Niveau));
        if (!_charge) return;
        Modifiee = true;
        _surModification();
    }

    private bool _actif;
    public bool Actif
    {
        get => _actif;
        set { if (SetProperty(ref _actif, value)) Marquer(nameof(Inactive), nameof(RappelCourt)); }
    }

    private DateTime? _echeance;
    public DateTime? Echeance
    {
        get => _echeance;
        set
        {
            // Only the date part is kept, so 14:30 on a day is stored as midnight. Picking the
            // same day again then compares equal and marks nothing.
            if (SetProperty(ref _echeance, value is { } v ? v.Date : null))
                Marquer(nameof(DebutRappel), nameof(RappelCourt));
        }
    }

    private OptionTache<int>? _periodicite;
    public OptionTache<int>? Periodicite
    {
        get => _periodicite;
        set { if (SetProperty(ref _periodicite, value)) Marquer(); }
    }

    private int _preavis;
    public int Preavis
    {
        get => _preavis;
        // Bounded to 0–365 days before comparison: typing 400 stores 365, and -5 stores 0.
        set { if (SetProperty(ref _preavis, Math.Clamp(value, 0, 365))) Marquer(nameof(DebutRappel), nameof(RappelCourt)); }
    }

    private OptionTache<string>? _destinataire;
    public OptionTache<string>? Destinataire
    {
        get => _destinataire;
        set { if (SetProperty(ref _destinataire, value)) Marquer(); }
    }

    private string? _notes;
    public string? Notes
    {
        get => _notes;
        set { if (SetProperty(ref _notes, value)) Marquer(); }
    }

    /// <summary>L'enregistrement tel qu'il sera écrit : identité et champs non saisis ici, contenu des cases.</summary>
    public EcheanceReglementaireSet Courante() => new()
    {
        Id = Id,
        Code = Source.Code,
        EmployeSetId = Source.EmployeSetId,
        Libelle = Source.Libelle,
        Categorie = Source.Categorie,
        Reference = Source.Reference,
        Consigne = Source.Consigne,
        Etapes = Source.Etapes,
        Mode = Source.Mode,
        ProchaineEcheance = Echeance,
        PeriodiciteMois = Periodicite?.Valeur ?? Source.PeriodiciteMois,
        DateFixe = Source.DateFixe,
        PreavisJours = Preavis,
        Destinataire = Destinataire?.Valeur ?? Source.Destinataire,
        ValidationAdmin = Source.ValidationAdmin,
        PreuveExigee = Source.PreuveExigee,
        RecurrenteId = Source.RecurrenteId,
        Actif = Actif,
        DerniereRealisation = Source.DerniereRealisation,
        Notes = Notes
    };

    /// <summary>
    /// A routine's state depends only on Actif. A deadline's state is computed from Courante(), so
    /// unsaved edits show at once.
    /// </summary>
    public string Etat => EstRoutine
        ? (Actif ? "routine active" : "routine suspendue")
        : EcheancesReglementaires.Etat(Courante(), DateTime.Now);

    /// <summary>
    /// Inactive is checked first, so a switched-off overdue item reads "inactive", not "depassee".
    /// A null day count gives "vide". A count of -1 gives "depassee". Otherwise EstDue chooses
    /// between "bientot" and "ok".
    /// </summary>
    public string Niveau
    {
        get
        {
            if (!Actif) return "inactive";
            if (EstRoutine) return "ok";
            var jours = EcheancesReglementaires.JoursRestants(Courante(), DateTime.Now);
            return jours is null ? "vide"
                : jours < 0 ? "depassee"
                : EcheancesReglementaires.EstDue(Courante(), DateTime.Now) ? "bientot" : "ok";
        }
    }

    /// <summary>Le jour où le rappel de l'échéance s'ouvre.</summary>
    public string? DebutRappel => !EstRoutine && Echeance is not null
        ? $"Rappel à partir du {EcheancesReglementaires.DebutRappel(Courante()):dd/MM/yyyy}"
        : null;

    /// <summary>Pour la colonne de la grille : l'ouverture du rappel en bref, pour une obligation active.</summary>
    public string? RappelCourt => !EstRoutine && Echeance is not null && Actif
        ? $"rappel dès le {EcheancesReglementaires.DebutRappel(Courante()):dd/MM}"
        : null;
    /// <summary>
    /// Raised by the Actif setter through Marquer, so bindings on it follow every toggle.
    /// </summary>
    public bool Inactive => !Actif;
}

/// <summary>Une rubrique de l'écran des obligations, avec ses échéances.</summary>
public sealed class GroupeObligations
{
    /// <summary>
    /// Compared verbatim against the names in Icone; any other name, including the empty default,
    /// gets the fallback glyph.
    /// </summary>
    public string Nom { get; init; } = "";

    /// <summary>Le glyphe de la rubrique, dans la police d'icônes.</summary>
    public string Icone => Nom switch
    {
        "Exercice pharmaceutique" => "\uE95E",
        "Psychotropes" => "\uE72E",
        "Bonnes pratiques officinales" => "\uE9CA",
        "Sécurité et incendie" => "\uE7BA",
        "Métrologie" => "\uE9D9",
        "Assurances" => "\uEA18",
        "Personnel (Code du travail)" => "\uE716",
        "Social (CNAS / CASNOS)" => "\uE825",
        "Fiscal (DGI)" => "\uE8EF",
        _ => "\uE8FD"
    };

    /// <summary>
    /// NbDepassees evaluates Niveau for each row on every read, so it reflects edits made since the
    /// group was built.
    /// </summary>
    public List<ObligationLigne> Lignes { get; init; } = [];

    /// <summary>« 5 obligations » — l'en-tête du panneau dit ce qu'il en est au premier regard.</summary>
    public string Compte => CompteRenduTaches.Pluriel(Lignes.Count, "obligation");

    /// <summary>Des obligations échues dans cette rubrique — chiffré sur son en-tête.</summary>
    public int NbDepassees => Lignes.Count(l => l.Niveau == "depassee");
    /// <summary>
    /// Recounts through NbDepassees on each read rather than caching the count.
    /// </summary>
    public bool ADepassees => NbDepassees > 0;
    /// <summary>
    /// Wording comes from CompteRenduTaches.Pluriel with the current overdue count.
    /// </summary>
    public string DepasseesLibelle => CompteRenduTaches.Pluriel(NbDepassees, "dépassée");
}
