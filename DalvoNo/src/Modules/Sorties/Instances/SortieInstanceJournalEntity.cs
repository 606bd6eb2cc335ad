using System.Linq;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Instances.ProduitsManquants;
using DalvoNo.Modules.Sorties.Instances.VoiceNotes;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Stock.Fiche;
using DalvoNo.Modules.Sorties.Ventes;

namespace DalvoNo.Modules.Sorties.Instances;

/// <summary>
/// Journal row for one pending dispensing; most values are set by the loading projection, and the
/// display texts below are derived from them on each read.
/// </summary>
internal class SortieInstanceJournalEntity:BindableBase, IPKable
{
    /// <summary>Identifiant réel de la sortie — tout l'aval (<see cref="VoiceNotes"/>, édition) travaille sur lui.</summary>
    public int Id { get; internal set; }
    /// <summary>
    /// Null when no client record is linked; the display then relies on Client alone.
    /// </summary>
    public int? ClientSetId { get; internal set; }
    public string? Client { get; internal set; }
    public string? Employe { get; internal set; }
    public DateTime CreatedAt { get; internal set; }
    public string? CreePar { get; internal set; }
    public DateTime? ModifieLe { get; internal set; }
    public string? ModifiePar { get; internal set; }
    /// <summary>
    /// Vraie dès que la fiche a été corrigée après coup (marge de cinq secondes pour l'aller-retour de
    /// l'impression). Sert à la pastille du tableau, à l'audit de la fiche et à l'historique.
    /// </summary>
    public bool EstModifiee => ModifieLe is { } m && m > DateSaisie.AddSeconds(5);
    public LigneSortieViewModel<LigneSortieChifaSet>? LigneSortieViewModel { get; internal set; }
    public ProduitsManquantsViewModel? ProduitsManquantsViewModel { get; internal set; }
    public bool IsManqueCachetMedecin { get; internal set; }
    public bool IsManqueCachetHopital { get; internal set; }
    public bool IsDepannage { get; internal set; }

    public DateTime Date { get; internal set; }

    /// <summary>Quand l'assuré doit repasser pour signer l'imprimé CNAS, s'il a été noté à la caisse.</summary>
    public DateTime? DatePrevueSignature { get; internal set; }

    public string? Observation { get; internal set; }

    /// <summary>Motifs libres saisis sur la fiche de l'instance — hors produit manquant et hors mode de paiement.</summary>
    public string? MotifsInstance { get; internal set; }
    /// <summary>
    /// Raises change notification on reassignment only, not when items are added or removed inside
    /// the collection.
    /// </summary>
    public System.Collections.Generic.ICollection<LigneSortieSet> LigneSortieSets
    {
        get => ligneSortieSets;
        set => SetProperty(ref ligneSortieSets, value);
    }
    private System.Collections.Generic.ICollection<LigneSortieSet> ligneSortieSets = null!;
    /// <summary>
    /// Projection complète des produits manquants de la sortie (numéro d'ordre, nom commercial, quantité,
    /// DCI, famille…) — chargée avec les lignes de la sortie, comme les produits manquants en avoir.
    /// </summary>
    public System.Collections.Generic.ICollection<ProduitsManquantsEntitiesProjection> ProduitManquants
    {
        get => produitManquants;
        set
        {
            // Pastilles, Consigne and AProduitsManquants are computed from this collection, so
            // they are raised only when the reference actually changes.
            if (SetProperty(ref produitManquants, value))
            {
                RaisePropertyChanged(nameof(Pastilles));
                RaisePropertyChanged(nameof(Consigne));
                RaisePropertyChanged(nameof(AProduitsManquants));
            }
        }
    }
    private System.Collections.Generic.ICollection<ProduitsManquantsEntitiesProjection> produitManquants = [];

    /// <summary>
    /// Example: Total 1 200.00 with PartPatient 300.00 gives an AvanceCnas of 900.00. If
    /// PartPatient is larger than Total, the advance is clamped to 0.
    /// </summary>
    public decimal Total { get; internal set; }
    public decimal PartPatient { get; internal set; }
    public decimal Versement { get; internal set; }
    public int NbProduits { get; internal set; }
    public decimal NbBoites { get; internal set; }
    public string? PremierProduit { get; internal set; }
    public bool AClient => !string.IsNullOrWhiteSpace(Client);
    public string ClientAffiche => AClient ? Client!.Trim() : "⚠ Assuré non renseigné";
    public bool ANss => !string.IsNullOrWhiteSpace(NSS);
    /// <summary>
    /// CreatedAt falls back to Date when it still holds the default value (anything within one year
    /// of DateTime.MinValue counts), so older rows without a creation stamp still show a date.
    /// </summary>
    public DateTime DateSaisie => CreatedAt > DateTime.MinValue.AddYears(1) ? CreatedAt : Date;

    // ─────────── États ───────────

    /// <summary>Faits de l'instance tels que le domaine les attend.</summary>
    internal FaitsInstance Faits => new()
    {
        ManqueCachetMedecin = IsManqueCachetMedecin,
        ManqueCachetHopital = IsManqueCachetHopital,
        Rature = HasRature,
        ControleMedical = IsControleMedical,
        Depannage = IsDepannage,
        DatePrevueSignature = DatePrevueSignature,
        DateSaisie = DateSaisie,
        ProduitsAFournir = ProduitManquants?.Count ?? 0,
        ProduitsCommandes = ProduitManquants?.Count(p => p.EstCommande) ?? 0,
        ProduitsAFournirNoms = (IReadOnlyList<string>?)ProduitManquants?.Select(p => p.NomCommercial).Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? Array.Empty<string>(),
        AvanceCnas = AvanceCnas,
    };

    /// <summary>Urgence de suivi : 0 = à jour, 1 = à signaler, 2 = à relancer maintenant.</summary>
    public int Urgence => EtatInstance.Urgence(Faits, DateTime.Today);

    /// <summary>Consigne retenue — vide quand l'instance ne met rien en avant.</summary>
    public string Consigne => EtatInstance.Consigne(Faits, DateTime.Today);

    // ─────────── Avance CNAS ───────────

    /// <summary>Somme avancée pour la CNAS : le montant global moins la part à la charge de l'assuré.</summary>
    public decimal AvanceCnas => Math.Max(0, Total - PartPatient);

    /// <summary>Rappel affiché sous la date de saisie, sur la partie droite de l'en-tête.</summary>
    public string AvanceTexte => $"Avancé pour la CNAS : {AvanceCnas.ToString("N2", Fr)} DA";

    /// <summary>L'avance n'apparaît que quand il y a effectivement quelque chose à avancer.</summary>
    public bool AAvance => AvanceCnas > 0;

    // ─────────── Textes de l'en-tête ───────────

    /// <summary>
    /// Intitulé du bandeau titre de la fiche sans position. Les données arrivent en
    /// arrière-plan : tant qu'il n'y a pas encore de résumé, on montre l'intitulé neutre.
    /// </summary>
    public string HistoriqueResume
    {
        get => historiqueResume;
        set => SetProperty(ref historiqueResume, value);
    }
    private string historiqueResume = "  ·  saisie, motifs, lignes, versements, signature";
    /// <summary>
    /// Takes groups[0] as the latest event, so the caller must pass groups ordered newest first.
    /// For example, three groups give "3 moments · dernier : &lt;titre&gt; le 12/03/2024".
    /// </summary>
    internal static string ResumerHistorique(IReadOnlyList<Historique.GroupeHistorique>? groupes)
    {
        if (groupes is null || groupes.Count == 0)
            return "  ·  aucun évènement enregistré";
        // Never reached with an empty list, because the guard above handles it.
        var dernier = groupes[0];
        return $"  ·  {(groupes.Count == 1 ? "1 moment" : $"{groupes.Count} moments")} · dernier : {dernier.Titre} le {dernier.Date.ToString("dd/MM/yyyy", Fr)}";
    }

    /// <summary>Libellé « Produits remis le … » du bandeau cyan — date de saisie du jour.</summary>
    public string RemisLeTexte => "PRODUITS REMIS LE " + DateSaisie.ToString("dd/MM/yyyy", Fr);

    /// <summary>Les mêmes pastilles que dans le tableau — calculées une seule fois par le domaine.</summary>
    public IReadOnlyList<PastilleFiche> Pastilles => EtatInstance.Pastilles(Faits, DateTime.Today);

    /// <summary>La sortie a des produits manquants.</summary>
    public bool AProduitsManquants => ProduitManquants is { Count: > 0 };

    /// <summary>Résumé du panier (produits · boîtes · premier produit) déjà mis en forme quand la projection s'est faite.</summary>
    public string Contenu =>
        NbProduits > 0
            ? $"{NbProduits} produit{(NbProduits > 1 ? "s" : "")} · {NbBoites.ToString("0.##", Fr)} boîte{(NbBoites > 1 ? "s" : "")}"
              + (string.IsNullOrWhiteSpace(PremierProduit) ? "" : $" · {PremierProduit}{(NbProduits > 1 ? $" et {NbProduits - 1} autre{(NbProduits > 2 ? "s" : "")}" : "")}")
              + (IsDepannage ? " · ↻ en dépannage" : "")
            : "Aucun produit enregistré";
    /// <summary>Facture sur une ligne — total, part patient et versé, sans jargon.</summary>
    public string MontantsTexte => $"Total {Total.ToString("N2", Fr)} DA · à la charge du patient {PartPatient.ToString("N2", Fr)} DA · versé {Versement.ToString("N2", Fr)} DA";
    /// <summary>Qui a saisi, qui a modifié.</summary>
    public string AuditTexte
    {
        // The modification part appears only when EstModifiee is true, and that already guarantees
        // ModifieLe has a value. The seller part is skipped when the seller is the same person as
        // the creator.
        get
        {
            var s = $"Saisie le {DateSaisie.ToString("dd/MM/yyyy HH:mm", Fr)} par {CreePar}";
            if (EstModifiee) s += $" · modifiée le {ModifieLe!.Value.ToString("dd/MM/yyyy HH:mm", Fr)} par {ModifiePar}";
            if (!string.IsNullOrWhiteSpace(Employe) && Employe != CreePar) s += $" · vendeur : {Employe}";
            return s;
        }
    }

    /// <summary>Motifs libres uniquement — le produit manquant et le mode de paiement vivent déjà dans la grille et les versements (sans doublon).</summary>
    public bool AMotifLibre => !string.IsNullOrWhiteSpace(MotifsInstance);
    public string? MotifLibreTexte => AMotifLibre ? $"« {MotifsInstance!.Trim()} »" : null;
    public System.Collections.Generic.ICollection<VoiceNoteListItem> VoiceNotes
    {
        get => voiceNotes;
        set => SetProperty(ref voiceNotes, value);
    }
    private System.Collections.Generic.ICollection<VoiceNoteListItem> voiceNotes = [];

    /// <summary>
    /// These setters are public, unlike the internal ones above, but changing them raises no
    /// notification for Urgence, Consigne or Pastilles.
    /// </summary>
    public bool HasRature { get; set; }
    public bool IsControleMedical { get; set; }
    public string? NSS { get; internal set; }
    /// <summary>Centre payeur de l'assuré (CNAS, CASNOS…).</summary>
    public string? EntiteSociete { get; internal set; }
    public bool IsInstanceReglee { get; internal set; }
    /// <summary>Reliquat d'une instance soldée en partie.</summary>
    public bool IsPartial { get; internal set; }
    /// <summary>Journée : signature prévue le jour de la saisie (ou non prévue) ; sinon périodique.</summary>
    public bool IsInstanceJournee => DatePrevueSignature is not { } d || d.Date <= DateSaisie.Date;
    public string Status => EtatInstance.Etat(Faits, DateTime.Today).Texte;
    public string? SignTag => EtatInstance.Signature(Faits, DateTime.Today)?.Texte;
    /// <summary>Classe de style de la ligne (EntreeVerrouillee…).</summary>
    public string? Classe
    {
        get => classe;
        set => SetProperty(ref classe, value);
    }
    private string? classe;

    /// <summary>
    /// Fixed culture, so amounts and dates format the same way whatever the machine locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
}
