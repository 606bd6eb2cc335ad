/*
 * View-models for the notification rules settings screen. RegleVm holds one rule: its on/off
 * state, delivery channels, schedule, threshold, selections, and two observable lists, one of
 * targets (CibleVm) and one of cash-register reasons (MotifCaisseVm). Changing Actif, ParTelegram
 * or ParPush re-raises the derived warnings SansCanal and CiblesVides. Any change to the Cibles
 * list must be followed by a call to RafraichirCibles before CiblesVides is re-read.
 */
using Prism.Mvvm;
using DalvoNo.Models;
using System.Collections.ObjectModel;

namespace DalvoNo.Modules.Configurations.Notifications;

/// <summary>
/// A plain target entry with no change notification, so edits made after binding do not reach the
/// UI.
/// </summary>
public class CibleVm
{
    public string CleCible { get; set; }
    public string Libelle { get; set; }
    public TypeCibleNotification TypeCible { get; set; }

    /// <summary>Motif libre saisi à l'ajout.</summary>
    public string Motif { get; set; }

    public DateTime? AjouteLe { get; set; }

    /// <summary>Libellé affiché : le produit/la personne, suivis du motif quand il y en a un.</summary>
    public string Affichage =>
        string.IsNullOrWhiteSpace(Motif) ? Libelle : $"{Libelle} — {Motif}";
}

/// <summary>
/// Only Actif raises PropertyChanged, so only the checkbox state goes both ways with the UI; Cle
/// and Libelle are plain values.
/// </summary>
public class MotifCaisseVm : BindableBase
{
    private bool _actif;

    public string Cle { get; set; }
    public string Libelle { get; set; }
    public bool Actif { get => _actif; set => SetProperty(ref _actif, value); }  // cocher = notifier
}

public class RegleVm : BindableBase
{
    private bool _actif;
    /// <summary>
    /// Defaults are Telegram on, push off and send hour 20, so a newly enabled rule already has one
    /// channel and SansCanal stays false.
    /// </summary>
    private bool _parTelegram = true;
    private bool _parPush;
    private int _heureEnvoi = 20;
    private PeriodiciteRapport _periodicite;
    private decimal? _seuilPersonnalise;
    private Guid? _produitSelectionne;
    private int? _assureSelectionne;

    public bool AvecPush { get; set; } = true;

    /// <summary>Vrai pour les règles liées à la caisse.</summary>
    public bool EstOperationCaisse { get; set; }

    /// <summary>Liste cochable des motifs.</summary>
    public ObservableCollection<MotifCaisseVm> Motifs { get; } = new();
    public bool AfficheMotifs { get; set; }
    /// <summary>Titre de la sous-liste des motifs.</summary>
    public string TitreMotifs { get; set; }
    /// <summary>Texte d'aide sous la liste.</summary>
    public string AideMotifs { get; set; }

    public TypeRegleNotification Type { get; set; }
    public string Titre { get; set; }
    public string Description { get; set; }
    public ObservableCollection<CibleVm> Cibles { get; } = new();
    /// <summary>
    /// AcceptesCibles, TypeCible and the other plain flags raise no notification, and neither do
    /// EstCibleProduit and EstCibleAssure, which are derived from them.
    /// </summary>
    public bool AcceptesCibles { get; set; }
    public TypeCibleNotification TypeCible { get; set; }
    public bool EstRapport { get; set; }
    public bool EstSeuil { get; set; }
    public bool ReglageLocal { get; set; }

    public bool Actif
    {
        get => _actif;
        set
        {
            // SetProperty returns false when the value is unchanged, so the derived warnings are
            // re-raised only on a real change; ParTelegram and ParPush work the same way.
            if (SetProperty(ref _actif, value))
                RafraichirEtat();
        }
    }
    public bool ParTelegram
    {
        get => _parTelegram;
        set { if (SetProperty(ref _parTelegram, value)) RafraichirEtat(); }
    }
    public bool ParPush
    {
        get => _parPush;
        set { if (SetProperty(ref _parPush, value)) RafraichirEtat(); }
    }

    public PeriodiciteRapport Periodicite
    {
        get => _periodicite;
        set => SetProperty(ref _periodicite, value);
    }
    public int HeureEnvoi
    {
        get => _heureEnvoi;
        set => SetProperty(ref _heureEnvoi, value);
    }
    public decimal? SeuilPersonnalise
    {
        get => _seuilPersonnalise;
        set => SetProperty(ref _seuilPersonnalise, value);
    }
    public Guid? ProduitSelectionne
    {
        get => _produitSelectionne;
        set => SetProperty(ref _produitSelectionne, value);
    }
    public int? AssureSelectionne
    {
        get => _assureSelectionne;
        set => SetProperty(ref _assureSelectionne, value);
    }

    /// <summary>Règle cochée mais aucun canal actif → pas un seul envoi possible.</summary>
    public bool SansCanal => Actif && !ParTelegram && !ParPush;
    public bool EstCibleProduit => AcceptesCibles && TypeCible == TypeCibleNotification.Produit;
    public bool EstCibleAssure => AcceptesCibles && TypeCible == TypeCibleNotification.Assure;

    /// <summary>Règle « liste restreinte » sans aucune cible : ne notifiera rien.</summary>
    public bool CiblesVides => AcceptesCibles && Cibles.Count == 0;

    /// <summary>
    /// À appeler après chaque ajout ou retrait de cible.
    /// </summary>
    public void RafraichirCibles()
    {
        // No handler here tracks Cibles.Count, so without this call the empty-list warning keeps
        // its old value.
        RaisePropertyChanged(nameof(CiblesVides));
    }

    public void RafraichirEtat()
    {
        // Re-raises both derived warnings together. For example, Actif true with both channels
        // false makes SansCanal true, and turning either channel back on clears it.
        RaisePropertyChanged(nameof(SansCanal));
        RaisePropertyChanged(nameof(CiblesVides));
    }
}
