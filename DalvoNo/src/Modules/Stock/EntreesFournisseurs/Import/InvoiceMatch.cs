/*
 * Records how an extracted invoice was matched against the catalogue: the supplier and each line
 * get a status and candidates, the matching pass's reply lists the chosen ids, and review rows
 * hold the editable lines. MatchedInvoice counts its lines by status for the summary. ValeursLues
 * snapshots a line's amounts so they can be compared field by field with the user's final values.
 * LigneReview keeps the product first proposed, so a manual choice can be detected later.
 */
using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

public enum MatchStatus { Unmatched, Matched, Ambiguous }

/// <summary>Critère ayant produit un rapprochement.</summary>
public enum MatchedBy { Aucun, NumeroEnregistrement, CodeBarre, ProduitId, Designation }

public class FournisseurMatch
{
    public MatchStatus Status { get; set; } = MatchStatus.Unmatched;
    public FournisseurLite? Resolved { get; set; }
    public List<FournisseurLite> Candidates { get; set; } = new();
    public bool ParApprentissage { get; set; }
}

public class LigneMatch
{
    public LigneItemDraft Source { get; set; } = new();
    public MatchStatus Status { get; set; } = MatchStatus.Unmatched;
    public ProduitLite? Resolved { get; set; }
    public List<ProduitLite> Candidates { get; set; } = new();
    public bool ParApprentissage { get; set; }
}

/// <summary>Facture extraite rapprochée du catalogue : une <see cref="LigneMatch"/> par ligne lue.</summary>
public class MatchedInvoice
{
    public InvoiceParseResult Source { get; set; } = new();
    public FournisseurMatch Fournisseur { get; set; } = new();
    public List<LigneMatch> Lines { get; set; } = new();
    /// <summary>
    /// Each count rescans Lines on every read, so status changes made after the list was filled
    /// show up; a line counts once because it holds a single status.
    /// </summary>
    public int MatchedCount => Lines.Count(l => l.Status == MatchStatus.Matched);
    public int AmbiguousCount => Lines.Count(l => l.Status == MatchStatus.Ambiguous);
    public int UnmatchedCount => Lines.Count(l => l.Status == MatchStatus.Unmatched);
}

/// <summary>Réponse de la passe 2 (match-products) : les identifiants choisis par ligne du lot.</summary>
public class InvoiceMatchResponse
{
    public string? FournisseurId { get; set; }
    public List<LigneMatchResponse>? Matches { get; set; }
}

public class LigneMatchResponse
{
    public int LineIndex { get; set; }
    public string? ProduitId { get; set; }
}

/// <summary>Montants lus sur la ligne avant toute correction.</summary>
public sealed record ValeursLues(decimal Qte, string Lot, DateTime? Expiration, decimal PrixHt, decimal Ppa, decimal Shp)
{
    public static ValeursLues De(LigneEntreeSet ligne) => new(ligne.Qte, ligne.Lot, ligne.Expiration, ligne.PrixHt, ligne.Ppa, ligne.Shp);

    /// <summary>
    /// Only PrixHt, Ppa and Shp have values. Any other field name gives 0 on both snapshots, so
    /// they compare equal and no correction is recorded for that field.
    /// </summary>
    public decimal Valeur(string champ) => champ switch
    {
        "PrixHt" => PrixHt,
        "Ppa" => Ppa,
        "Shp" => Shp,
        _ => 0m,
    };
}

/// <summary>Ligne validée par l'utilisateur, telle que l'apprentissage l'observe.</summary>
public sealed record LigneValidee(string AiNomCommercial, bool ProduitChoisiALaMain, ValeursLues? ValeursLues, LigneEntreeSet Line);

/// <summary>Une ligne d'entrée issue de l'import et ce que l'IA en a lu, pour la revue.</summary>
public class LigneReview : BindableBase
{
    private string? _noteApprentissage;
    private string? _motifShp;

    public LigneReview(LigneEntreeSet line, MatchStatus status, List<ProduitLite> candidates, string aiNomCommercial,
        IReadOnlyList<ProduitLite>? produits, string? lecture, LigneItemDraft? brouillon, bool parApprentissage)
    {
        Line = line;
        Status = status;
        // A null candidate list becomes an empty one, and a null product list falls back to these
        // candidates, so Produits is never null for binding.
        Candidates = candidates ?? new();
        AiNomCommercial = aiNomCommercial ?? string.Empty;
        Produits = produits ?? Candidates;
        Lecture = lecture;
        Brouillon = brouillon;
        ParApprentissage = parApprentissage;
        // The proposed product is the line's product at construction; ProduitChoisiALaMain
        // compares later values with it. For example, if the proposal is empty and the user picks
        // a product, the result is true; if the line is left empty, it is false.
        ProduitPropose = line.ProduitId;
    }

    public LigneEntreeSet Line { get; }
    public MatchStatus Status { get; }
    public List<ProduitLite> Candidates { get; }
    public string AiNomCommercial { get; }
    public IReadOnlyList<ProduitLite> Produits { get; }
    public string? Lecture { get; }
    public LigneItemDraft? Brouillon { get; }
    public bool ParApprentissage { get; }

    /// <summary>Le produit de la ligne n'est plus celui que le rapprochement avait proposé.</summary>
    public bool ProduitChoisiALaMain => Line.ProduitId != Guid.Empty && Line.ProduitId != ProduitPropose;

    /// <summary>Produit proposé par le rapprochement.</summary>
    public Guid ProduitPropose { get; }

    public ValeursLues? ValeursLues { get; set; }

    public string? NoteApprentissage { get => _noteApprentissage; set => SetProperty(ref _noteApprentissage, value); }

    /// <summary>
    /// The setter is private, so the motif only changes through SignalerShp, and SetProperty raises
    /// the change notification for bindings.
    /// </summary>
    public string? MotifShp { get => _motifShp; private set => SetProperty(ref _motifShp, value); }

    public void SignalerShp(string? motif) => MotifShp = motif;
}
