namespace DalvoNo.Modules.Statistiques.BoitesVendues;

// ════════════════════════════════════════════════════════════════════════════
// Type et mesures communes
// ════════════════════════════════════════════════════════════════════════════

/// <summary>
/// Les critères du rapport, tels que saisis.
/// Tous les filtres sont optionnels : omis, ils ne restreignent pas.
/// </summary>
public sealed class FiltreBoites
{
    /// <summary>
    /// Inclusive date keys of the period, in the same integer form as DateKey.
    /// </summary>
    public int DuKey { get; set; }
    public int AuKey { get; set; }
    public Guid? FournisseurId { get; set; }
    public int? ClientId { get; set; }
    /// <summary>"Vente"/"Vente libre" ou "Convention" — null = les deux.</summary>
    public string? Canal { get; set; }
    public string? Categorie { get; set; }
    /// <summary>
    /// Produits retenus par l'ensemble de produits, qui pilote le rapport en entier (le corpus
    /// des vendeurs, en général). null = pas d'ensemble choisi → tous les produits.
    /// </summary>
    public IReadOnlyCollection<Guid>? ProduitIds { get; set; }

    /// <summary>Un filtre (fournisseur, catégorie ou ensemble de produits) limite-t-il les lignes ?</summary>
    public bool FiltreLigne => FournisseurId.HasValue
        || !string.IsNullOrEmpty(Categorie)
        || ProduitIds is not null;

    /// <summary>
    /// Copies every filter but the period, e.g. to query a reference period with the same criteria.
    /// ProduitIds is shared, not copied.
    /// </summary>
    public FiltreBoites AvecPeriode(int du, int au) => new()
    {
        DuKey = du,
        AuKey = au,
        FournisseurId = FournisseurId,
        ClientId = ClientId,
        Canal = Canal,
        Categorie = Categorie,
        ProduitIds = ProduitIds
    };
}

/// <summary>
/// Mesures commune à toutes les agrégations : volume et valeur. Les ratios se dérivent.
/// Le type est abstrait : il regroupe les mesures et fixe les dérivées (marge, prix…).
/// </summary>
public abstract class MesuresBoites
{
    /// <summary>
    /// Boxes are decimal, so fractional quantities (partial boxes) are allowed.
    /// </summary>
    public decimal Boites { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Benefice { get; set; }
    public int NbVentes { get; set; }

    /// <summary>Part du CA (en %).</summary>
    public double PartCA { get; set; }
    /// <summary>Part des boîtes (en %).</summary>
    public double PartBoites { get; set; }

    /// <summary>Taux de marge = bénéfice ÷ CA, en %.</summary>
    public decimal TauxMarge => CA == 0 ? 0 : Math.Round(Benefice / CA * 100m, 2);
    /// <summary>Prix moyen d'une boîte vendue.</summary>
    public decimal PrixMoyenBoite => Boites == 0 ? 0 : Math.Round(CA / Boites, 2);
    /// <summary>Bénéfice moyen par boîte vendue.</summary>
    public decimal BeneficeParBoite => Boites == 0 ? 0 : Math.Round(Benefice / Boites, 2);
}

// ════════════════════════════════════════════════════════════════════════════
// Les lignes
// ════════════════════════════════════════════════════════════════════════════

/// <summary>Totaux de la période — le bandeau d'indicateurs. Les encaissements portent l'interface commune.</summary>
public sealed class TotauxBoites : MesuresBoites, IEncaissement
{
    public decimal Especes { get; set; }
    public decimal Tpe { get; set; }
    public decimal PartCaisse { get; set; }
    /// <summary>CA non encaissé : convention, échelonnement… (ce qui n'apparaît pas aux colonnes).</summary>
    public decimal NonEncaisse => CA - Especes - Tpe - PartCaisse;

    public int NbLignes { get; set; }
    public int NbProduits { get; set; }
    public int NbClients { get; set; }
    public int NbFournisseurs { get; set; }
    public int NbLignesAPerte { get; set; }
    /// <summary>Valeur des lignes servies à perte (bénéfice négatif), en valeur absolue.</summary>
    public decimal PerteLignes { get; set; }

    /// <summary>Aucune ligne ne répond aux critères — la période et le filtre ont donné le vide.</summary>
    public bool EstVide => NbLignes == 0;
}

public sealed class BoitesFournisseurRow : MesuresBoites
{
    public int Rang { get; set; }
    public Guid FournisseurId { get; set; }
    public string Fournisseur { get; set; }
    public int NbProduits { get; set; }
}

public sealed class BoitesClientRow : MesuresBoites, IEncaissement
{
    public decimal Especes { get; set; }
    public decimal Tpe { get; set; }

    public int Rang { get; set; }
    public int ClientId { get; set; }
    public string Client { get; set; }
    public int NbProduits { get; set; }
    public DateTime? DernierAchat { get; set; }

    /// <summary>Moyenne de boîtes par passage en caisse.</summary>
    public decimal BoitesParVente => NbVentes == 0 ? 0 : Math.Round(Boites / NbVentes, 2);

    /// <summary>La ligne « comptoir » (client inconnu, CLIENT_ID = 0).</summary>
    public bool EstComptoir => ClientId == 0;
}

public sealed class BoitesProduitRow : MesuresBoites
{
    public int Rang { get; set; }
    public Guid ProduitId { get; set; }
    public string Produit { get; set; }
    public string Type { get; set; }
}

public sealed class BoitesDciRow : MesuresBoites
{
    public int Rang { get; set; }
    public int DciId { get; set; }
    public string Dci { get; set; }
    public int NbProduits { get; set; }
}

// ════════════════════════════════════════════════════════════════════════════
// Bilan par période — pour les graphiques en barres
// ════════════════════════════════════════════════════════════════════════════

/// <summary>Une colonne du graphique : une période et ses mesures, barres déjà dimensionnées.</summary>
public sealed class BoitesPeriodeRow : MesuresBoites, IEncaissement
{
    public decimal Especes { get; set; }
    public decimal Tpe { get; set; }

    /// <summary>Premier jour de la période — tri et info-bulle.</summary>
    public DateTime Debut { get; set; }
    /// <summary>Libellé de la colonne : "jour 8", "semaine 28" ou "juillet".</summary>
    public string Periode { get; set; }

    /// <summary>Hauteur de la barre de CA, en pixels (le zéro part du bas de la zone).</summary>
    public double HauteurCA { get; set; }
    /// <summary>Hauteur de la barre de bénéfice, en pixels.</summary>
    public double HauteurBenefice { get; set; }

    /// <summary>Infobulle de la colonne.</summary>
    public string InfoBulle =>
        $"{Periode}\n" +
        $"Boîtes : {Boites:#,##0.##}\n" +
        $"CA : {CA:N2} DA\n" +
        $"Bénéfice : {Benefice:N2} DA ({TauxMarge:0.##} %)\n" +
        $"Espèces : {Especes:N2} DA — TPE : {Tpe:N2} DA";
}

/// <summary>Une journée brute avant regroupement — le même bilan s'en dérive par jour, par semaine ou par mois.</summary>
public sealed class BoitesJourBrut : IEncaissement
{
    /// <summary>
    /// Integer date key of the day, used to regroup into days, weeks or months.
    /// </summary>
    public int DateKey { get; set; }
    public decimal Especes { get; set; }
    public decimal Tpe { get; set; }
    public decimal Boites { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Benefice { get; set; }
    public int NbVentes { get; set; }
}

/// <summary>Option d'un filtre : une valeur et l'étiquette affichée.</summary>
public sealed class OptionFiltre<T>
{
    public T Valeur { get; init; }
    public string Libelle { get; init; }
    /// <summary>
    /// Lets a combo box show the label without a DisplayMemberPath.
    /// </summary>
    public override string ToString() => Libelle;
}
