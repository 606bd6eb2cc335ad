namespace DalvoNo.Modules.Statistiques.Synthese;

/// <summary>
/// Accumule les constats et recommandations d'une synthèse, puis les livre triés,
/// sans doublons. L'usage est purement fluent : chaque méthode renvoie le builder.
/// </summary>
public sealed class SyntheseBuilder
{
    /// <summary>
    /// Kept in insertion order; Construire sorts findings and recommendations, but key figures keep
    /// this order.
    /// </summary>
    private readonly List<Constat> _constats = new();
    private readonly List<Recommandation> _recommandations = new();
    private readonly List<KeyValuePair<string, string>> _donnees = new();

    public SyntheseBuilder Info(string texte)       => Ajouter(NiveauConstat.Info, texte);
    public SyntheseBuilder Positif(string texte)    => Ajouter(NiveauConstat.Positif, texte);
    public SyntheseBuilder Attention(string texte)  => Ajouter(NiveauConstat.Attention, texte);
    public SyntheseBuilder Alerte(string texte)     => Ajouter(NiveauConstat.Alerte, texte);

    /// <summary>
    /// Blank texts are ignored. Because the chain still continues, a recommendation attached to a
    /// skipped finding is still recorded.
    /// </summary>
    public SyntheseBuilder Recommander(string texte, bool prioritaire = false)
    {
        if (!string.IsNullOrWhiteSpace(texte))
            _recommandations.Add(new Recommandation(prioritaire, texte.Trim()));
        return this;
    }

    /// <summary>Chiffre clé affiché dans l'en-tête de l'analyse (« CA du mois : 1 240 000 DA »).</summary>
    public SyntheseBuilder Donnee(string libelle, string valeur)
    {
        // An empty value is kept; only a null value or a blank label is dropped.
        if (!string.IsNullOrWhiteSpace(libelle) && valeur is not null)
            _donnees.Add(new KeyValuePair<string, string>(libelle, valeur));
        return this;
    }

    /// <summary>
    /// Returns copies, so calling this more than once gives the same result and further additions
    /// do not change earlier results.
    /// </summary>
    public SyntheseResultat Construire()
    {
        // Keeps one finding per text, at its highest level, then orders by severity descending.
        // Ties follow the first-added index of the kept entry.
        var constats = _constats
            .Select((c, i) => (c, i))
            .GroupBy(x => x.c.Texte)
            .Select(g => g.OrderByDescending(x => x.c.Niveau).First())
            .OrderByDescending(x => x.c.Niveau)
            .ThenBy(x => x.i)
            .Select(x => x.c)
            .ToList();

        // Keeps one recommendation per text. Priority items come first; within each group the
        // order is the earliest insertion.
        var recommandations = _recommandations
            .Select((r, i) => (r, i))
            .GroupBy(x => x.r.Texte)
            .Select(g => (r: g.First().r with
            {
                // Un doublon prioritaire rend la recommandation prioritaire ; elle garde sa première position.
                Prioritaire = g.Any(x => x.r.Prioritaire),
            }, i: g.Min(x => x.i)))
            .OrderByDescending(x => x.r.Prioritaire)
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();

        // Key figures are not deduplicated; a repeated label appears twice.
        return new SyntheseResultat(constats, recommandations, _donnees.ToList());
    }

    /// <summary>
    /// The text is trimmed before it is stored, so deduplication compares trimmed texts.
    /// </summary>
    private SyntheseBuilder Ajouter(NiveauConstat niveau, string texte)
    {
        if (!string.IsNullOrWhiteSpace(texte))
            _constats.Add(new Constat(niveau, texte.Trim()));
        return this;
    }
}
