using System.Globalization;

namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>Ce que deviendrait une ligne de facture si l&apos;import avait lieu maintenant
/// — affichée telle quelle par Analyser.</summary>
public sealed class LigneImportAnalysee
{
    /// <summary>
    /// Fixed culture so the output does not depend on the machine: comma decimals, space grouping,
    /// e.g. 1234.5 gives "1 234,50".
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public string CodeCnas { get; init; } = "";
    public string Designation { get; init; } = "";
    public required decimal Qte { get; init; }
    public required decimal Ppa { get; init; }
    public required decimal? TarifRef { get; init; }
    public required decimal? PartCnas { get; init; }
    public required decimal? PartPatient { get; init; }
    public required bool Remboursable { get; init; }

    /// <summary>Nul pour Absente : c&apos;est exactement cette absence que l&apos;écran
    /// désigne, ligne par ligne.</summary>
    public required string ProduitLocal { get; init; }

    public required StatutLigneImport Statut { get; init; }

    /// <summary>La raison de la bascule — nul s&apos;il n&apos;y en a pas.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// Required, so every analysed line states a stock figure even when no lot is proposed.
    /// </summary>
    public required decimal StockAuPrix { get; init; }

    /// <summary>La quantité de la ligne, mise en forme une seule fois ici.</summary>
    public string QteTexte => Qte.ToString("0.##", Fr);

    /// <summary>« × 3 facturés ».</summary>
    public string QteFactureeTexte =>
        Qte > 1 ? $"× {QteTexte} facturés" : $"× {QteTexte} facturé";

    /// <summary>
    /// N2 always shows two decimals: 12 gives "12,00".
    /// </summary>
    public string PpaTexte => Ppa.ToString("N2", Fr);

    /// <summary>
    /// Null, zero or negative shows "—" rather than an amount.
    /// </summary>
    public string TarifRefTexte =>
        TarifRef is > 0 ? TarifRef.Value.ToString("N2", Fr) : "—";

    /// <summary>
    /// Null shows "0,00", the same as a real zero share; the same holds for PartPatientTexte.
    /// </summary>
    public string PartCnasTexte => (PartCnas ?? 0).ToString("N2", Fr);

    public string PartPatientTexte => (PartPatient ?? 0).ToString("N2", Fr);

    /// <summary>
    /// Tests LotsProposes, not LotsProposesVue, so the two lists must be filled together.
    /// </summary>
    public bool ALotsProposes => LotsProposes.Count > 0;
    public bool AMessage => !string.IsNullOrEmpty(Message);
    public bool ALotsSortis => LotsSortis.Count > 0;

    /// <summary>
    /// Any of these three statuses blocks the whole invoice through NbBloquees.
    /// </summary>
    public bool EstBloquee =>
        Statut is StatutLigneImport.ProduitInconnu
            or StatutLigneImport.PrixDifferent
            or StatutLigneImport.StockInsuffisant;

    /// <summary>Les lots proposés — pas encore choisis.</summary>
    public IReadOnlyList<LotDisponible> LotsProposes { get; init; } = [];

    /// <summary>
    /// Display form of LotsProposes; nothing here keeps the two in step.
    /// </summary>
    public IReadOnlyList<LotProposeVue> LotsProposesVue { get; init; } = [];

    /// <summary>Les lots déjà sortis pour cette ligne.</summary>
    public IReadOnlyList<LotSorti> LotsSortis { get; init; } = [];
}
