/*
 * Two read-only display models for the scrolling preview of a CHIFA sale: ApercuVenteChifa carries
 * the sale header, amounts, lines and history, and LigneApercuVente carries one drug line. All
 * stored values are set once through init, and every derived text or flag is an expression
 * recomputed on each read, so the view only binds to them. Money is formatted with "N2" in the
 * current culture followed by " DA". The branching logic sits in DureeInstance and ReglementTexte,
 * and ResteDu repeats the subtraction that ReglementTexte uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Produits.Trace;

namespace DalvoNo.Modules.Sorties.Historique;

/// <summary>
/// Ce que contient une vente CHIFA, pour l'aperçu déroulant : bénéficiaire, facture, instance,
/// parts, versements, lignes et historique.
/// </summary>
public sealed class ApercuVenteChifa
{
    /// <summary>
    /// Fr is the thread's current culture, not a fixed French one, so separators and date formats
    /// follow whatever culture the application runs under.
    /// </summary>
    static System.Globalization.CultureInfo Fr => System.Globalization.CultureInfo.CurrentCulture;

    public int Id { get; init; }
    public string? Client { get; init; }
    public string? Nss { get; init; }
    public string? Rang { get; init; }

    /// <summary>Null tant que la facture reste en attente de signature.</summary>
    public string? NumeroFacture { get; init; }
    public DateTime DateSaisie { get; init; }
    public DateTime? DateSignature { get; init; }
    public DateTime? DatePrevueSignature { get; init; }

    /// <summary>La vente est rattachée à une instance.</summary>
    public bool EtaitInstance { get; init; }

    /// <summary>Instance pas encore réglée : rien au crédit du client.</summary>
    public bool EnAttente { get; init; }

    public int? ReliquatDe { get; init; }
    public string? Motifs { get; init; }
    public string? MotifLibre { get; init; }
    public string? CreePar { get; init; }

    /// <summary>
    /// Yields " par " only when a creator is recorded, so the view can place it between two texts
    /// without a dangling word when CreePar is blank.
    /// </summary>
    public string ParTexte => !string.IsNullOrWhiteSpace(CreePar) ? " par " : "";

    public decimal Total { get; init; }
    public decimal PartCaisse { get; init; }
    public decimal PartAssure { get; init; }
    public decimal NonRembourse { get; init; }

    /// <summary>Ce que le client a versé sur cette vente, carte comprise (<see cref="VerseCarte"/>).</summary>
    public decimal Verse { get; init; }

    /// <summary>Part du versement faite par carte interbancaire (TPE).</summary>
    public decimal VerseCarte { get; init; }

    public bool Rejetee { get; init; }
    public string? MotifRejet { get; init; }

    /// <summary>Moments de la sortie non montrés ici : le détail complet est dans la fiche.</summary>
    public int NbMomentsMasques { get; init; }

    /// <summary>
    /// EnAttente is only consulted once EtaitInstance is true; for example, an instance that is no
    /// longer pending gives "Vente issue d'une instance".
    /// </summary>
    public string Titre => !EtaitInstance ? "Vente CHIFA"
        : EnAttente ? "Instance en attente" : "Vente issue d'une instance";

    public string FactureTexte =>
        !string.IsNullOrWhiteSpace(NumeroFacture) ? "Facture n° " + NumeroFacture : "Facture non signée";

    /// <summary>Qui est couvert.</summary>
    public string Beneficiaire => string.Join(" · ", new[]
    {
        Client,
        string.IsNullOrWhiteSpace(Nss) ? null : "NSS " + Nss,
        string.IsNullOrWhiteSpace(Rang) ? null : "rang " + Rang,
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Le temps pendant lequel la vente est restée en instance : de la saisie à sa signature.
    /// Null pour une vente ordinaire.
    /// </summary>
    public string? DureeInstance
    {
        get
        {
            if (!EtaitInstance) return null;

            // The end point is the signature date; without one, a pending instance counts up to
            // now, while an unsigned instance that is not pending has no end and reads "instance
            // réglée".
            var fin = DateSignature ?? (EnAttente ? DateTime.Now : null);
            if (fin is not { } f) return "instance réglée";
            // Only calendar dates are compared: entered on the 10th at 23:00 and signed on the
            // 11th at 08:00 gives 1 day, and zero or a negative gap falls to "réglée le jour
            // même".
            var jours = (f.Date - DateSaisie.Date).Days;
            return jours switch
            {
                > 0 => jours == 1 ? "1 jour en instance" : $"{jours} jours en instance",
                _ => "réglée le jour même",
            };
        }
    }

    public string SaisieTexte => DateSaisie.ToString("dd/MM/yyyy HH:mm", Fr);

    /// <summary>
    /// When there is no signature date, a facture number still marks the sale as signed; with
    /// neither, a dash is shown.
    /// </summary>
    public string SignatureTexte =>
        DateSignature?.ToString("dd/MM/yyyy HH:mm", Fr)
        ?? (!string.IsNullOrWhiteSpace(NumeroFacture) ? "signée, date non enregistrée" : "—");

    public string? PrevueTexte => DatePrevueSignature?.ToString("dd/MM/yyyy", Fr);

    /// <summary>
    /// A planned date is shown only while the instance is still pending.
    /// </summary>
    public bool APrevue => DatePrevueSignature.HasValue && EnAttente;

    public string TotalTexte => Total.ToString("N2", Fr) + " DA";
    public string PartCaisseTexte => PartCaisse.ToString("N2", Fr) + " DA";
    public string PartAssureTexte => PartAssure.ToString("N2", Fr) + " DA";
    public string NonRembourseTexte => NonRembourse.ToString("N2", Fr) + " DA";

    /// <summary>
    /// Any nonzero amount, negative included, shows the non-reimbursed row.
    /// </summary>
    public bool ANonRembourse => NonRembourse != 0;

    /// <summary>
    /// The card amount is a part of Verse, not added to it: Verse 1500 with VerseCarte 500 means
    /// 1500 paid in total, 500 of it by card.
    /// </summary>
    public string VerseTexte => VerseCarte > 0
        ? Verse.ToString("N2", Fr) + " DA (dont " + VerseCarte.ToString("N2", Fr) + " DA par carte)"
        : Verse.ToString("N2", Fr) + " DA";

    public string ReglementTexte
    {
        get
        {
            // The order matters: a pending instance wins over any amount, then a zero or negative
            // patient share, then reste = PartAssure − Verse, e.g. 800 − 500 = 300 still due,
            // while overpaying counts as fully paid.
            if (EnAttente)
                return "Instance en attente : rien n'est porté au crédit du client tant qu'elle n'est pas réglée.";
            if (PartAssure <= 0)
                return "Rien à la charge du patient.";
            var reste = PartAssure - Verse;
            return reste <= 0
                ? "Part patient entièrement versée."
                : "Reste dû par le patient : " + reste.ToString("N2", Fr) + " DA (non versé, porté à son compte).";
        }
    }

    /// <summary>
    /// Uses the same subtraction as ReglementTexte and is false for a pending instance, so the flag
    /// agrees with the text.
    /// </summary>
    public bool ResteDu => !EnAttente && (PartAssure - Verse) > 0;

    public bool AMotifs => !string.IsNullOrWhiteSpace(Motifs) || !string.IsNullOrWhiteSpace(MotifLibre);

    public bool AReliquat => ReliquatDe.HasValue;

    public string? ReliquatTexte => ReliquatDe is { } n ? $"Reliquat de l'instance n° {n}" : null;

    /// <summary>
    /// Zero lines gives "0 médicaments"; only exactly one uses the singular.
    /// </summary>
    public string LignesTitre => Lignes.Count == 1 ? "1 médicament" : $"{Lignes.Count} médicaments";

    public bool AMomentsMasques => NbMomentsMasques > 0;

    /// <summary>
    /// False for both a null and an empty list.
    /// </summary>
    public bool AHistorique => Historique is { Count: > 0 };

    public string MomentsMasquesTexte =>
        $"+ {NbMomentsMasques} autre(s) moment(s) — détail complet dans la fiche (clic sur la ligne)";

    public List<LigneApercuVente> Lignes { get; init; } = new List<LigneApercuVente>();

    /// <summary>Journal factuel de la vente.</summary>
    public List<GroupeHistorique> Historique { get; init; } = new List<GroupeHistorique>();
}

/// <summary>
/// Une ligne du tableau de la vente : le médicament, son lot, sa quantité, ses parts et son état.
/// </summary>
public sealed class LigneApercuVente : ITraceable
{
    public int LigneEntreeId { get; init; }
    public Guid ProduitId { get; init; }
    public string? Produit { get; init; }
    public string? Lot { get; init; }
    public string? CodeBarre { get; init; }
    public DateTime? Expiration { get; init; }

    /// <summary>
    /// Only the parts that are present are joined, with Lot and CodeBarre trimmed; when all three
    /// are missing the result is empty, which is what ALotTexte tests.
    /// </summary>
    public string LotTexte => string.Join(" · ", new[]
    {
        string.IsNullOrWhiteSpace(Lot) ? null : "Lot " + Lot.Trim(),
        string.IsNullOrWhiteSpace(CodeBarre) ? null : "CB " + CodeBarre.Trim(),
        Expiration is { } exp ? "exp. " + exp.ToString("MM/yyyy", System.Globalization.CultureInfo.CurrentCulture) : null,
    }.Where(x => x is not null));

    public bool ALotTexte => !string.IsNullOrEmpty(LotTexte);

    /// <summary>
    /// Only dates are compared, so a lot expiring today is not yet reported as expired.
    /// </summary>
    public bool Perime => Expiration is { } exp && exp.Date < DateTime.Today;

    /// <summary>
    /// A new trace target is built on each read and carries only this line's entry id and product
    /// id.
    /// </summary>
    public CibleTrace CibleTrace => new CibleTrace(LigneEntreeId, ProduitId, null, false, null, null);

    public decimal Qte { get; init; }
    public decimal Total { get; init; }
    public decimal PartCaisse { get; init; }
    public decimal PartAssure { get; init; }
    public bool Rembourse { get; init; }
    public bool Rejetee { get; init; }

    /// <summary>
    /// The quantity is turned into text with the invariant culture before being handed to
    /// HistoriqueVente.Qte, so the decimal separator does not depend on the user's culture.
    /// </summary>
    public string QteTexte => HistoriqueVente.Qte(Qte.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public string TotalTexte => Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Rejection takes precedence over reimbursement; a reimbursed line that is not rejected has an
    /// empty state, and EtatTexte then adds nothing.
    /// </summary>
    public string Etat => Rejetee ? "rejetée" : !Rembourse ? "non remboursée" : "";

    public string EtatTexte => !string.IsNullOrEmpty(Etat) ? " — " + Etat : "";
}
