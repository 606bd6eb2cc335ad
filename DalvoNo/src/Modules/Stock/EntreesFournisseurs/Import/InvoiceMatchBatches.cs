namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// <para>
/// Découpage des lignes de la facture AVANT <c>POST match-products</c>.
/// </para>
/// <para>
/// <b>Comment.</b> Lots de ≈ <see cref="TailleLot"/>
/// lignes AU PLUS, en nombre ÉQUILIBRÉ donc ordonné : 20→20 ; 21→11+10 — JAMAIS 20+1 ;
/// 40→20+20 ; 72→18+18+18+18. STATELESS : chaque lot porte la facture ENTIÈRE
/// (en-tête et totaux) sur un sous-ensemble numéroté 0..n-1 ; les totaux restent les bons.
/// Une ligne sans correspondance reçoit un identifiant produit vide.
/// </para>
/// </summary>
public static class InvoiceMatchBatches
{
    /// <summary>Nombre maximal de lignes par lot.</summary>
    public const int TailleLot = 20;

    /// <summary>Un lot : les indices des lignes retenues + la facture ré-étiquetée.</summary>
    public sealed record Lot(IReadOnlyList<int> Indices, InvoiceParseResult Facture)
    {
        public int Nombre => Indices.Count;
        /// <summary>
        /// Zero for an empty lot, which has no first line.
        /// </summary>
        public int Debut => Indices.Count > 0 ? Indices[0] : 0;
    }

    public static List<Lot> Decouper(InvoiceParseResult facture, int tailleMax = TailleLot)
        => Planifier(facture, new HashSet<int>(), fournisseurConnu: false, tailleMax);

    /// <summary>
    /// Ce qu'il reste à demander au serveur, en lots équilibrés :
    /// indices non encore résolus, en-tête réécrit à l'indice local.
    /// </summary>
    public static List<Lot> Planifier(InvoiceParseResult facture, IReadOnlySet<int> dejaResolues,
                                      bool fournisseurConnu, int tailleMax = TailleLot)
    {
        ArgumentNullException.ThrowIfNull(facture);
        ArgumentNullException.ThrowIfNull(dejaResolues);
        if (tailleMax < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tailleMax));
        }

        var n = facture.LigneEntrees.Count;
        var reste = Enumerable.Range(0, n).Where(i => !dejaResolues.Contains(i)).ToList();

        // Tout et pas trop de lignes : l'invocation d'origine, un objet à part.
        if (reste.Count == n && n <= tailleMax)
        {
            // The original invoice object goes out as is, with no rewritten header, when nothing
            // is resolved yet and everything fits in one lot.
            return [new Lot(reste, facture)];
        }
        if (reste.Count == 0)
        {
            // Rien à matcher : le lot de fournisseur seul complète l'en-tête à lui seul.
            return fournisseurConnu ? [] : [new Lot(reste, EnTeteAvec(facture, []))];
        }

        // Nombre équilibré ET ordonné — JAMAIS 20+1.
        var nLots = (reste.Count + tailleMax - 1) / tailleMax;
        // Ceiling division spreads lines evenly: 21 lines with max 20 give nLots = 2 and taille =
        // 11, so lots of 11 and 10. For 72 lines, nLots = 4 and taille = 18.
        var taille = (reste.Count + nLots - 1) / nLots;
        var lots = new List<Lot>();
        // Stepping by taille never yields more than nLots lots, and only the last one can be
        // shorter.
        for (var d = 0; d < reste.Count; d += taille)
        {
            var indices = reste.Skip(d).Take(taille).ToList();
            // Each lot's header carries the full invoice totals while its lines are renumbered
            // from 0, so a match's LineIndex is local to the lot.
            lots.Add(new Lot(indices, EnTeteAvec(facture, indices.Select(i => facture.LigneEntrees[i]).ToList())));
        }
        return lots;
    }

    private static InvoiceParseResult EnTeteAvec(InvoiceParseResult f, List<LigneItemDraft> lignes) => new()
    {
        // Validation et éléments d'en-tête IDENTIQUES à la facture d'origine : un même
        // ParsingStatus/rapport est exigé sur tous les lots d'une facture reconnue, et les
        // champs sont inchangés.
        Validation = f.Validation, FournisseurId = f.FournisseurId, Fournisseur = f.Fournisseur,
        Numero = f.Numero, DateEntree = f.DateEntree, TypeEntree = f.TypeEntree,
        TotalHt = f.TotalHt, TotalTva = f.TotalTva, TotalTtc = f.TotalTtc,
        TotalRemise = f.TotalRemise, TotalNet = f.TotalNet, TotalPpa = f.TotalPpa, TotalShp = f.TotalShp,
        IsRemiseGlobale = f.IsRemiseGlobale,
        LigneEntrees = lignes,
    };

    /// <summary>
    /// Recompose la correspondance : index d'un lot → index global dans la facture.
    /// Les correspondances sont projetées sur la facture ORIGINELLE (le lot est dérivé).
    /// Retourne le nombre de lots dont la réponse a manqué (transport échoué, erreur serveur).
    /// </summary>
    public static int Fusionner(InvoiceParseResult facture,
                                IReadOnlyList<(Lot Lot, InvoiceMatchResponse? Reponse)> reponses)
    {
        ArgumentNullException.ThrowIfNull(facture);
        ArgumentNullException.ThrowIfNull(reponses);

        string? fournisseur = null;
        var lotsKO = 0;
        foreach (var (lot, reponse) in reponses)
        {
            if (reponse is null)
            {
                lotsKO++;
                continue;
            }
            // The first non-empty supplier id among the answers is kept; a null id becomes empty
            // and a later answer may replace it.
            if (string.IsNullOrEmpty(fournisseur))
            {
                fournisseur = reponse.FournisseurId ?? string.Empty;
            }

            // Par lot, la première correspondance d'un index local fait foi.
            var parLocal = (reponse.Matches ?? [])
                .Where(m => m.LineIndex >= 0 && m.LineIndex < lot.Nombre)
                .GroupBy(m => m.LineIndex)
                .ToDictionary(g => g.Key, g => g.First().ProduitId);
            for (var i = 0; i < lot.Nombre; i++)
            {
                // Guards against a lot planned on a longer list of lines than this invoice holds.
                if (lot.Indices[i] < facture.LigneEntrees.Count)
                {
                    // Every line of an answered lot is overwritten; a missing or null match gives
                    // an empty product id.
                    facture.LigneEntrees[lot.Indices[i]].ProduitId = parLocal.TryGetValue(i, out var id) ? id ?? string.Empty : string.Empty;
                }
            }
        }
        // The supplier is left unchanged only when every lot failed.
        if (fournisseur is not null)
        {
            facture.FournisseurId = fournisseur;
        }
        return lotsKO;
    }
}
