using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

/// <summary>Aligne les propriétés scalaires retournées par le repository avec la vue <c>JournalOperationsCaisseView</c>.</summary>
internal class OperationCaisseJournalEntity : IPKable, IPKable<int>
{
    public int Id { get; set; }
    public string? Observation { get; set; }

    public string? Client { get; set; }
    public string? Employe { get; set; }
    public string? Poste { get; set; }
    public int SessionId { get; set; }
    public DateTime? SessionOuverture { get; set; }

    /// <summary>« n° 12 · ouverte le 09/07/2026 08:30 », ou « n° 12 » si l'ouverture est inconnue.</summary>
    public string SessionLibelle => SessionOuverture is { } o ? $"n° {SessionId} · ouverte le {o:dd/MM/yyyy HH:mm}" : $"n° {SessionId}";
    /// <summary>
    /// Whitespace-only names count as absent, which also drives the client-dependent label rules.
    /// </summary>
    public bool AClient => !string.IsNullOrWhiteSpace(Client);
    public bool APoste => !string.IsNullOrWhiteSpace(Poste);
    public bool AObservation => !string.IsNullOrWhiteSpace(Observation);

    /// <summary>Détail de la vente rattachée à l'opération (produits, quantités, prix, n° lot, date d'expiration), null s'il n'y en a pas.</summary>
    public IReadOnlyList<OperationDetailLigne>? LignesVente { get; set; }

    /// <summary>
    /// Détail des entrées de stock rattachées à l'opération. Même forme que <see cref="LignesVente"/>.
    /// </summary>
    public IReadOnlyList<OperationDetailLigne>? LignesAchat { get; set; }

    /// <summary>Détail de la vente s'il est renseigné, sinon celui des entrées de stock.</summary>
    public IReadOnlyList<OperationDetailLigne>? Details =>
        LignesVente is { Count: > 0 } ? LignesVente : LignesAchat;

    public bool HasDetails => Details is { Count: > 0 };
    public TypeOperationCaisse TypeOperation { get; internal set; }
    public MotifOperationCaisse MotifOperationCaisse { get; set; }
    public decimal Montant { get; internal set; }

    /// <summary>Part du montant payée en TPE. 0 quand le paiement n'a pas eu lieu au TPE.</summary>
    public decimal MontantTPE { get; internal set; }
    /// <summary>
    /// A negative TPE amount also counts as a card payment, since only zero is excluded.
    /// </summary>
    public bool HasTpe => MontantTPE != 0;
    public DateTime Date { get; internal set; }
    public bool PorteeParVente { get; internal set; }

    /// <summary>Vrai si l'opération est l'annulation d'une opération précédente.</summary>
    public bool EstAnnulation { get; internal set; }

    /// <summary>Vrai si l'opération a été annulée par une opération ultérieure.</summary>
    public bool EstAnnulee { get; internal set; }

    /// <summary>
    /// Vrai si l'opération appartient à la session de caisse actuellement ouverte.
    /// </summary>
    public bool SessionOuverte { get; internal set; }

    /// <summary>Vrai si l'opération peut être annulée : opération concrète, non annulée, avec un montant non nul.</summary>
    public bool EstAnnulable => !EstAnnulation && !EstAnnulee && (Montant != 0 || MontantTPE != 0);

    /// <summary>Libellé d'affichage : « Crédit accordé » pour une sortie sans paiement immédiat, « Retour client » pour un remboursement, etc.</summary>
    public string LibelleOperation => LibelleOperationCaisse.Pour(
        TypeOperation, MotifOperationCaisse, Montant, AClient, PorteeParVente, EstAnnulation, EstAnnulee);
}

/// <summary>
/// Une ligne du détail d'une opération : produit, quantité, prix, n° de lot et date d'expiration.
/// </summary>
public class OperationDetailLigne
{
    public string? Produit { get; set; }
    /// <summary>
    /// Decimal quantity, so fractional units are allowed.
    /// </summary>
    public decimal Qte { get; set; }
    public decimal PrixUnitaire { get; set; }
    /// <summary>
    /// Stored as given, never computed from Qte × PrixUnitaire here.
    /// </summary>
    public decimal Total { get; set; }
    public string? Lot { get; set; }
    public DateTime? Expiration { get; set; }
}
