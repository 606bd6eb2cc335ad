using System.Globalization;
using System.Text;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;

public sealed record AchatPasse(DateTime Date, decimal PrixHt, decimal Ppa, decimal Shp);
/// <summary>Ce que l'import a observé sur une facture.</summary>
public sealed record ObservationFacture(string Nature, Guid FournisseurId, string Cle, string Valeur);
public sealed record ObservationComptee(string Nature, Guid FournisseurId, string Cle, string Valeur, int Compteur, DateTime DerniereFois);

public sealed class ApprentissageFacture
{
    // Le nombre de passages requis est la confiance : un correspondant (nom imprimé -> fournisseur,
    // libellé -> produit) est peu risqué une achat déjà démontre, une correction de montant ne l'est pas.
    public const int SeuilAppariement = 1;
    public const int SeuilCorrection = 3;

    /// <summary>Nombre de passages requis avant de retenir une observation de cette nature.</summary>
    public static int SeuilDe(string nature) => nature is NatureFournisseur or NatureProduit ? SeuilAppariement : SeuilCorrection;
    public const string NatureFournisseur = "fournisseur";
    public const string NatureProduit = "produit";
    public const string NatureCorrection = "correction";
    /// <summary>Indice non numérique donné au pharmacien à la lecture.</summary>
    public const string NatureIndice = "indice";
    /// <summary>Au plus ce nombre d'achats d'un fournisseur est cité en indice.</summary>
    public const int ExemplesParIndice = 3;
    /// <summary>Au plus ce nombre de fournisseurs distincts sont portés à la connaissance d'Azure.</summary>
    public const int FournisseursIndices = 8;
    /// <summary>Ce que la mémoire sait des achats passés.</summary>
    private readonly List<ObservationComptee> _indices;
    private readonly Dictionary<(string Nature, Guid FournisseurId, string Cle), string> _retenus = [];
    private readonly HashSet<(string Nature, Guid FournisseurId, string Cle)> _connues = [];

    public ApprentissageFacture(IEnumerable<ObservationComptee> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        var liste = observations.Where(o => o is not null).ToList();
        foreach (var groupe in liste.Where(o => o.Nature is NatureFournisseur or NatureProduit or NatureCorrection)
            .GroupBy(o => (o.Nature, Fournisseur: CleFournisseur(o), o.Cle)))
        {
            // Every grouped key is remembered here even below threshold, so CorrectionConnue can
            // report an error already seen once or twice.
            _connues.Add(groupe.Key);
            // Latest sighting wins; on equal dates the higher count is taken, so a fresh single
            // sighting overrides an older well-confirmed value.
            var derniere = groupe.OrderByDescending(o => o.DerniereFois).ThenByDescending(o => o.Compteur).First();
            // Two observations seen at the same moment with different values cancel each other:
            // nothing is retained for that key until a later sighting breaks the tie.
            var ambigue = groupe.Any(o => !ReferenceEquals(o, derniere) && o.DerniereFois == derniere.DerniereFois
                && ValeurDe(o) != ValeurDe(derniere));
            // With SeuilCorrection = 3, a correction seen twice stays unapplied; a supplier or
            // product match counts from its first sighting.
            if (derniere.Compteur >= SeuilDe(groupe.Key.Nature) && !ambigue)
            {
                _retenus[groupe.Key] = ValeurDe(derniere);
            }
        }

        // Hints are kept apart from the retained values; they never feed _retenus and only shape
        // the text built by Indices.
        _indices = liste.Where(o => o.Nature == NatureIndice).ToList();
    }

    /// <summary>
    /// Printed supplier names are keyed without a supplier, since the name is what identifies the
    /// supplier; the learned supplier itself is carried in FournisseurId, not in Valeur.
    /// </summary>
    private static Guid CleFournisseur(ObservationComptee o) => o.Nature == NatureFournisseur ? Guid.Empty : o.FournisseurId;
    private static string ValeurDe(ObservationComptee o) => o.Nature == NatureFournisseur ? o.FournisseurId.ToString() : o.Valeur;

    /// <summary>Vrai s'il y a quelque chose à dire à Azure.</summary>
    public bool AIndices => _indices.Count > 0;

    public int NombreRetenus => _retenus.Count;

    public Guid? Fournisseur(string? nomImprime)
    {
        // Blank names cannot match a stored key, so they are rejected before lookup.
        if (string.IsNullOrWhiteSpace(nomImprime)) return null;
        return _retenus.TryGetValue((NatureFournisseur, Guid.Empty, CleNomFournisseur(nomImprime)), out var id)
            && Guid.TryParse(id, out var guid) ? guid : null;
    }

    /// <summary>Le produit qui désigne une ligne d'achats déjà rencontrée, si elle a été confirmée.</summary>
    public Guid? Produit(Guid fournisseurId, string? libelle)
    {
        if (string.IsNullOrWhiteSpace(libelle)) return null;
        return _retenus.TryGetValue((NatureProduit, fournisseurId, LibelleFacture.Normaliser(libelle)), out var id)
            && Guid.TryParse(id, out var guid) ? guid : null;
    }

    /// <summary>La valeur que le pharmacien retient à la place de celle que la facture a portée.</summary>
    public decimal? Correction(Guid fournisseurId, Guid produitId, string champ, decimal lu)
    {
        return _retenus.TryGetValue((NatureCorrection, fournisseurId, CleCorrection(produitId, champ, lu)), out var valeur)
            && decimal.TryParse(valeur, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            && d != lu ? d : null;
    }
    /// <summary>Vrai si la mémoire a déjà vu cette erreur de lecture, même non confirmée.</summary>
    public bool CorrectionConnue(Guid fournisseurId, Guid produitId, string champ, decimal lu)
        => _connues.Contains((NatureCorrection, fournisseurId, CleCorrection(produitId, champ, lu)));

    /// <summary>Clé d'un nom de fournisseur imprimé, rapprochée comme on lit un nom imprimé.</summary>
    public static string CleNomFournisseur(string nom) => TextMatching.Normalize(nom);

    /// <summary>Clé d'une correction : d'abord à la place de quel produit, puis la valeur fautive.</summary>
    public static string CleCorrection(Guid produitId, string champ, decimal lu)
        => $"{produitId:N}|{champ}|{Format(lu)}";

    /// <summary>
    /// Trailing zeros are dropped so the same amount keys alike whatever its scale: 12.50m and
    /// 12.5m both give "12.5". The invariant culture keeps the decimal point regardless of the
    /// workstation's locale.
    /// </summary>
    public static string Format(decimal d) => d.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ce que la mémoire sait de l'histoire de ces fournisseurs, à confier à Azure avec la facture.
    /// Vide s'il ne sait rien : la facture, seule, en décide.
    /// </summary>
    public string Indices(IReadOnlyDictionary<Guid, string> nomsFournisseurs)
    {
        ArgumentNullException.ThrowIfNull(nomsFournisseurs);
        var choisis = _indices
            .Where(o => nomsFournisseurs.ContainsKey(o.FournisseurId))
            .GroupBy(o => o.FournisseurId)
            .Select(g => (Id: g.Key, Categories: g.GroupBy(o => o.Cle)
                .Where(c => c.Sum(o => o.Compteur) >= SeuilCorrection)
                .Select(c => (Champ: c.Key, Valeurs: c.OrderByDescending(o => o.DerniereFois).Take(ExemplesParIndice).Select(o => o.Valeur).ToList(),
                    Derniere: c.Max(o => o.DerniereFois)))
                .OrderBy(c => c.Champ, StringComparer.Ordinal).ToList()))
            .Where(x => x.Categories.Count > 0)
            // Les fournisseurs les plus récemment réceptionnés : ceux susceptibles d'être réellement dans la facture.
            .OrderByDescending(x => x.Categories.Max(c => c.Derniere))
            .Take(FournisseursIndices)
            .ToList();
        // An empty string means no hint text is sent with the invoice.
        if (choisis.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine("CORRECTIONS DÉJÀ FAITES PAR LE PHARMACIEN (factures précédentes du même fournisseur) :");
        sb.AppendLine("Si la facture vient de l'un de ces fournisseurs, relis ces champs avec soin : les mêmes");
        sb.AppendLine("erreurs de lecture se sont répétées. Ne recopie pas les valeurs, lis la facture.");
        foreach (var (id, categories) in choisis)
        {
            // The dictionary lookup cannot fail here, because suppliers absent from
            // nomsFournisseurs were filtered out above.
            sb.AppendLine($"- {nomsFournisseurs[id]} :");
            foreach (var (champ, valeurs, _) in categories)
            {
                sb.AppendLine($"  · {LibelleChamp(champ)} : {string.Join(" ; ", valeurs)}");
            }
        }

        // Trimming drops the final line break so the text can be appended without a trailing blank
        // line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Nom lisible d'un champ, pour le pharmacien et pour Azure.</summary>
    public static string LibelleChamp(string champ) => champ switch
    {
        "Qte" => "Quantité",
        "Lot" => "Lot",
        "Expiration" => "Péremption",
        "PrixHt" => "Prix HT",
        "Ppa" => "PPA",
        "Shp" => "SHP",
        "Tva" => "TVA",
        "Numero" => "N° de facture",
        "DateEntree" => "Date",
        "TypeEntree" => "Type (Facture/BL)",
        "Remise" => "Remise globale",
        _ => champ,
    };

    /// <summary>Les champs qu'une correction peut viser : les montants de la ligne.</summary>
    public static readonly IReadOnlyList<string> ChampsCorrigeables = ["PrixHt", "Ppa", "Shp"];

    /// <summary>Mémoire vide, pour l'essai unitaire de l'extracteur.</summary>
    public static readonly ApprentissageFacture Vide = new([]);
}
