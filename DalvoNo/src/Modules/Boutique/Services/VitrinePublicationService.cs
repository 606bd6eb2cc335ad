using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Configurations.Depots;

namespace DalvoNo.Modules.Boutique.Services
{
    /// <inheritdoc cref="IVitrinePublicationService"/>
    public class VitrinePublicationService : IVitrinePublicationService
    {
        private readonly Func<DbContext> _dbContextFactory;

        public VitrinePublicationService(Func<DbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>Seuil jusqu'auquel (inclus) un produit passe en "Dernières pièces".</summary>
        private static readonly decimal SeuilDernieresPieces = 3m;

        /// <summary>Photo critique d'un produit candidat : son stock local servable.</summary>
        private sealed record StockServable(decimal Qte, decimal? PrixMin);

        /// <summary>
        /// Candidats publiés : vitrine (<c>Publie=true</c>) jointe à sa parapharmacie
        /// réellement visible (<c>Actif ∧ ¬IsDeleted</c>). Le prix effectif fusionne
        /// l'override en ligne et le repli sur le plus petit <c>PrixVente &gt; 0</c>
        /// des lots servables du dépôt principal. Seuls les produits publiables sont
        /// renvoyés, triés par identifiant de produit.
        /// </summary>
        public async Task<IReadOnlyList<VitrineLigne>> ConstruireAsync(CancellationToken ct = default)
        {
            using DbContext context = _dbContextFactory();

            // 1) Liste publiée, jointe aux parapharmacies visibles.
            var publies = await (
                from v in context.Set<Models.VitrineProduitSet>().AsNoTracking()
                    .Where(v => v.Publie == true)
                join p in context.Set<Models.ParapharmacieSet>().AsNoTracking()
                    .Where(p => p.Actif && !p.IsDeleted)
                    on v.ProduitId equals p.Id
                select new { p.Id, v.PrixEnLigne }
            ).ToListAsync(ct);

            // Returning early skips the stock query when nothing is published.
            if (publies.Count == 0)
                return [];

            // 2) Repli catalogue vivant + stock sur la seule photo des id publiés
            //    (jamais tout le catalogue), depuis le dépôt principal.
            var ids = publies.Select(x => x.Id).ToList();
            Dictionary<Guid, StockServable> lots = await LotsServablesAsync(context, ids, ct);

            // 3) Évaluation pure, puis projection déterministe et propre.
            var lignes = new List<VitrineLigne>(publies.Count);
            foreach (var x in publies)
            {
                // A missing entry leaves stock null, which Evaluer treats as no servable lot.
                lots.TryGetValue(x.Id, out StockServable? stock);
                // Visibility is already guaranteed by the join in step 1, hence the constant true.
                EtatVitrineProduit etat = Evaluer(true, x.PrixEnLigne, stock);
                if (etat.Publiable)
                    lignes.Add(new VitrineLigne(x.Id, etat.PrixAffiche!.Value, etat.Disponibilite));
            }

            // Sorting by product id makes the list order stable across calls, independent of
            // database row order.
            return [.. lignes.OrderBy(l => l.ProduitId)];
        }

        /// <summary>
        /// Diagnostic individuel : état évalué de chaque produit demandé. Le produit
        /// absent du référentiel ou non visible est renvoyé comme
        /// <see cref="MotifNonPublie.RetireDuCatalogue"/>.
        /// </summary>
        public async Task<IReadOnlyDictionary<Guid, EtatVitrineProduit>> DiagnostiquerAsync(
            IEnumerable<Guid> produitIds, CancellationToken ct = default)
        {
            // Duplicates are removed so each product is evaluated once and the result holds one
            // key per id; an empty request opens no context.
            var ids = produitIds.Distinct().ToList();
            if (ids.Count == 0)
                return new Dictionary<Guid, EtatVitrineProduit>();

            using DbContext context = _dbContextFactory();

            // Visibilité (Actif ∧ ¬IsDeleted) ; absent du dictionnaire ⇒ retiré du catalogue.
            Dictionary<Guid, bool> vivant = await context.Set<Models.ParapharmacieSet>()
                .AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, Vivant = p.Actif && !p.IsDeleted })
                .ToDictionaryAsync(x => x.Id, x => x.Vivant, ct);

            // A product with no storefront row gets a null online price and falls back to the
            // depot price, so it can be reported publishable here even though ConstruireAsync
            // would not list it.
            Dictionary<Guid, decimal?> enLigne = await context.Set<Models.VitrineProduitSet>()
                .AsNoTracking()
                .Where(v => ids.Contains(v.ProduitId))
                .Select(v => new { v.ProduitId, v.PrixEnLigne })
                .ToDictionaryAsync(x => x.ProduitId, x => x.PrixEnLigne, ct);

            Dictionary<Guid, StockServable> stocks = await LotsServablesAsync(context, ids, ct);

            var resultat = new Dictionary<Guid, EtatVitrineProduit>(ids.Count);
            foreach (Guid id in ids)
            {
                stocks.TryGetValue(id, out StockServable? stock);
                enLigne.TryGetValue(id, out decimal? prixEnLigne);
                // Products unknown to the catalogue or inactive or deleted all map to
                // RetireDuCatalogue.
                resultat[id] = Evaluer(
                    vivant.TryGetValue(id, out bool v) && v,
                    prixEnLigne,
                    stock);
            }
            return resultat;
        }

        /// <summary>
        /// Évaluation pure :
        /// <list type="number">
        ///   <item>Prix : <c>PrixEnLigne</c> s'il est renseigné, sinon repli
        ///   <c>min(PrixVente) &gt; 0</c> du dépôt principal ; aucun ⇒ non publié.</item>
        ///   <item>Disponibilité : <c>≤ 0</c> ⇒ Epuise (publié mais grisé) ;
        ///   <c>≤ 3</c> ⇒ DernieresPieces ; sinon EnStock.</item>
        /// </list>
        /// </summary>
        private static EtatVitrineProduit Evaluer(
            bool vivant, decimal? prixEnLigne, StockServable? stock)
        {
            if (!vivant)
                return new EtatVitrineProduit(
                    MotifNonPublie.RetireDuCatalogue, null, DisponibiliteVitrineLocale.Epuise);

            // A zero or negative online price is not replaced by the depot fallback: ?? only falls
            // through on null, so PrixEnLigne = 0 yields PrixNonSuperieurAZero even when a lot
            // sells at 5.
            decimal? prix = prixEnLigne ?? stock?.PrixMin;
            // SansPrix only when there is no servable lot at all; a lot that exists but has no
            // PrixVente above zero reports PrixNonSuperieurAZero instead.
            if (prix is null or <= 0m)
                return new EtatVitrineProduit(
                    stock is null
                        ? MotifNonPublie.SansPrix
                        : MotifNonPublie.PrixNonSuperieurAZero,
                    null,
                    DisponibiliteVitrineLocale.Epuise);

            // A priced product with no servable lot stays publishable but shows as Epuise, e.g.
            // PrixEnLigne 12 and no stock gives price 12.00, Epuise.
            decimal quantite = stock?.Qte ?? 0m;
            DisponibiliteVitrineLocale disponibilite =
                quantite <= 0m ? DisponibiliteVitrineLocale.Epuise
                : quantite <= SeuilDernieresPieces ? DisponibiliteVitrineLocale.DernieresPieces
                : DisponibiliteVitrineLocale.EnStock;

            // Rounding to two decimals keeps the displayed price consistent with the "0.##" format
            // used in the fingerprint, e.g. 4.995 becomes 5.00 with the default banker's rounding
            // toward even, and 4.985 becomes 4.98.
            return new EtatVitrineProduit(
                MotifNonPublie.Aucun, decimal.Round(prix.Value, 2), disponibilite);
        }

        /// <summary>
        /// Lots disponibles (Qte &gt; 0 ∧ expiration absente ou ≥ aujourd'hui) regroupés
        /// par produit : quantité servable cumulée et prix vendable minimal, depuis le
        /// dépôt principal. Une seule requête, bornée à <paramref name="ids"/>.
        /// </summary>
        private static async Task<Dictionary<Guid, StockServable>> LotsServablesAsync(
            DbContext context, ICollection<Guid> ids, CancellationToken ct)
        {
            // The depot and today's date are read once so every lot in this query is filtered
            // against the same values; lots expiring today still count as servable.
            int depot = DepotsCache.PrincipalId;
            DateTime aujourdhui = DateTime.Today;

            var lots = await context
                .Set<Models.StockSet>().AsNoTracking()
                .Where(s => s.DepotSetId == depot
                    && ids.Contains(s.LigneEntreeSet.ProduitId)
                    && s.Qte > 0m
                    && (s.LigneEntreeSet.Expiration == null
                        || s.LigneEntreeSet.Expiration >= aujourdhui))
                .Select(s => new
                {
                    s.LigneEntreeSet.ProduitId,
                    s.Qte,
                    s.LigneEntreeSet.PrixVente,
                })
                .ToListAsync(ct);

            // Quantity sums every servable lot while the price is the minimum over lots priced
            // above zero only; with lots (2, 0) and (5, 7.5) this gives Qte 7 and PrixMin 7.5, and
            // PrixMin stays null when no lot has a positive price.
            return lots
                .GroupBy(l => l.ProduitId)
                .ToDictionary(
                    g => g.Key,
                    g => new StockServable(
                        Qte: g.Sum(x => x.Qte),
                        PrixMin: g.Where(x => x.PrixVente > 0m)
                            .Select(x => (decimal?)x.PrixVente)
                            .Min()));
        }

        /// <inheritdoc />
        public string Empreinte(IReadOnlyList<VitrineLigne> lignes)
        {
            // The capacity is only an estimate of one line's length; the builder grows beyond it
            // as needed.
            var sb = new System.Text.StringBuilder(lignes.Count * 48);
            // Tri défensif : l'empreinte ne dépend jamais de l'ordre fourni.
            foreach (VitrineLigne l in lignes.OrderBy(x => x.ProduitId))
                sb.Append(l.ProduitId.ToString("N"))
                  .Append('|').Append(l.PrixAffiche.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                  .Append('|').Append((int)l.Disponibilite)
                  .Append('\n');

            // The hash covers id, price and availability, so any change in listing, price or stock
            // bracket changes the fingerprint, while quantity changes within the same bracket do
            // not.
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
            // Lowercase hex gives a 64-character string that stays the same across cultures.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
