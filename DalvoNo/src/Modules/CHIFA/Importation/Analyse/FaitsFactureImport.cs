using DalvoNo.Modules.CHIFA.Importation.NonImportees;

namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>Une ligne de la facture, telle que sa lecture l&apos;a rendue, AVANT tout
/// jugement.</summary>
public sealed record LigneFactureFait(
    string CodeCnas,
    string Designation,
    decimal Qte,
    decimal Ppa,
    decimal? TarifRef,
    decimal? PartCnas,
    decimal? PartPatient,
    bool Remboursable);

/// <summary>Tout ce que lire une facture rend à l&apos;Analyse, en bloc.</summary>
public sealed class FaitsFactureImport
{
    /// <summary>
    /// Empty, never null, when reading yielded no number.
    /// </summary>
    public string NumFact { get; init; } = "";
    public DateTime? DateFact { get; init; }
    /// <summary>
    /// Raw state character as read; null when the reading gave none.
    /// </summary>
    public char? Etat { get; init; }
    public StatutImportFacture Rapprochement { get; init; }
    /// <summary>
    /// Rapprochement is an enum and reads as its default value when unset; this flag says whether
    /// it was actually determined.
    /// </summary>
    public bool RapprochementEtabli { get; init; }
    /// <summary>
    /// Kept in invoice order; the analysis lines follow the same order.
    /// </summary>
    public IReadOnlyList<LigneFactureFait> Lignes { get; init; } = [];

    /// <summary>CodeCnas → produit local.</summary>
    public IReadOnlyDictionary<string, string> Catalogue { get; init; } = new Dictionary<string, string>();

    /// <summary>Lots disponibles par produit.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<LotDisponible>> Stock { get; init; } = new Dictionary<string, IReadOnlyList<LotDisponible>>();

    /// <summary>Début de la période de la facture.</summary>
    public DateTime? DebutPeriode { get; init; }

    /// <summary>Libellé de période composé par la lecture.</summary>
    public string PeriodeLibelle { get; init; } = "";

    /// <summary>Date de première vente liée à la facture en base locale. Null si la
    /// facture n&apos;a pas de vente liée.</summary>
    public DateTime? PremiereVente { get; init; }

    /// <summary>Instant de l&apos;Analyse.</summary>
    public DateTime Maintenant { get; init; }

    /// <summary>Vente déjà liée à ce numéro de facture, en base locale.</summary>
    public VenteLocale VenteLiee { get; init; }

    /// <summary>Instance en attente liée à cette facture.</summary>
    public VenteLocale InstanceEnAttente { get; init; }

    /// <summary>Vente sans numéro de facture qui porte déjà l&apos;un des CodeCnas de
    /// cette facture.</summary>
    public VenteLocale VenteSansNumero { get; init; }
}
