using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Majoration;

namespace DalvoNo.Modules.Stock.LigneEntrees
{
    public class LigneEntreeRepository : Repository<LigneEntreeSet>
    {
        /// <summary>
        /// Séparateur du code-barres d'un lot : le préfixe est le CodeCourt du produit, le suffixe un
        /// numéro de lot. Ex. 00027L042 = produit 27, lot 42. Uniforme et déchiffrable, contrairement au
        /// mix de préfixes hérité des imports.
        /// </summary>
        private const char SeparateurLot = 'L';

        private static readonly System.Linq.Expressions.Expression<Func<LigneEntreeSet, LigneStockDto>> LotVersDto = s => new LigneStockDto
        {
            Id = s.Id,
            LigneEntreeId = s.Id,
            ProduitId = s.ProduitId,
            CodeBarre = s.CodeBarre,
            NomCommercial = s.Produit.NomCommercial,
            PrixVente = s.PrixVente,
            PrixAchat = s.Net,
            Qte = s.QteStock,
            QteInitiale = s.Qte,
            Lot = s.Lot,
            Expiration = s.Expiration,
            DepotSetId = s.DepotSetId,
            CodeCNAS = s.Produit is SPMedicament ? (s.Produit as SPMedicament).CodeCNAS : string.Empty,
            IsVrac = s.IsVrac,
            PrixVrac = s.PrixVrac
        };

        public LigneEntreeRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
        {
        }

        /// <summary>
        /// Pourquoi un produit désactivé ne peut pas recevoir un lot — ou null s'il est actif.
        ///
        /// Un lot rattaché à un produit désactivé disparaît ENTIÈREMENT de la vente : il n'apparaît
        /// ni au scan ni à la recherche par nom — mais reste présent au stock et à la valorisation.
        /// Constat terrain (Azarga) : 108 reliquats invendables, admis par erreur après une fusion
        /// de produits. D'où le refus net : un lot non vendable ne s'admet PAS.
        ///
        /// Produit inconnu (id jamais résolu) : null — un tiers peut le créer via AgirPourProduit ou
        /// ProduitFormGlobal, et certains tests ne lient pas de produit.
        /// </summary>
        public async Task<string> RefusProduitInactifAsync(int ligneId, Guid produitId)
        {
            // Guid.Empty means no product is chosen yet, so there is nothing to refuse.
            if (produitId == Guid.Empty) return null;

            using var context = _dbContextFactory();

            var produit = await context.Set<ProduitSet>().AsNoTracking()
                                       .Where(p => p.Id == produitId)
                                       .Select(p => new { p.Actif, p.NomCommercial })
                                       .FirstOrDefaultAsync();
            // An unknown id and an active product both give null; only a product found and
            // inactive goes further.
            if (produit == null || produit.Actif)
                return null;

            // Lot déjà rattaché à ce produit désactivé : c'est une MODIFICATION, pas une admission —
            // refuser empêcherait une correction légitime (quantité, prix, péremption).
            if (ligneId != 0
                && await context.Set<LigneEntreeSet>().AsNoTracking().AnyAsync(
                       l => l.Id == ligneId && l.ProduitId == produitId))
            {
                return null;
            }

            // Produit désactivé par fusion : on propose le cible. « Un autre produit » seul bloquait
            // avec un code à l'écran, sans aller au bout.
            var cible = await context.Set<ProduitMergeSet>().AsNoTracking()
                                     .Where(m => m.LoserProduitId == produitId && !m.IsDeleted)
                                     .OrderByDescending(m => m.MergedAtUtc)
                                     .Join(context.Set<ProduitSet>().Where(w => w.Actif && !w.IsDeleted),
                                           m => m.WinnerProduitId, w => w.Id, (m, w) => w.NomCommercial)
                                     .FirstOrDefaultAsync();

            return cible != null
                ? $"« {produit.NomCommercial} » a été fusionné dans « {cible} ».\n\n" +
                  $"Saisissez la ligne sur « {cible} » : un lot enregistré sur un produit " +
                  $"désactivé est invisible à la vente, ni le nom ni le code-barres ne le retrouvent."
                : $"« {produit.NomCommercial} » est désactivé.\n\n" +
                  "Un lot enregistré sur un produit désactivé est invisible à la vente. " +
                  "Choisissez un autre produit, ou réactivez celui-ci (fiche produit, case « Actif »).";
        }

        /// <summary>
        /// Parmi ces produits, ceux qui ont DÉJÀ reçu au moins un lot.
        ///
        /// Une erreur de fabricant ou de dosage est quasi nulle : le même produit revient au même
        /// fournisseur à chaque commande SMD, avec les mêmes coordonnées fabricant. L'argument « Des
        /// lots existent déjà pour ce produit. Pas de doublon » vise donc l'erreur la plus probable.
        /// </summary>
        public async Task<HashSet<Guid>> ProduitsFacturesAsync(IReadOnlyCollection<Guid> produitIds)
        {
            using var context = _dbContextFactory();
            // An empty input gives an empty set. Distinct keeps the transfer to one row per
            // product, whatever the number of lots.
            var deja = await context.Set<LigneEntreeSet>().AsNoTracking()
                                    .Where(l => produitIds.Contains(l.ProduitId))
                                    .Select(l => l.ProduitId)
                                    .Distinct()
                                    .ToListAsync();
            return deja.ToHashSet();
        }

        /// <summary>
        /// Assigns barcodes in memory only; saving the lines is up to the caller. CodeCourt is
        /// cached per product for this batch. The sequence is not cached, because each call
        /// reserves a new number: three lines of the same product get three consecutive lots.
        /// </summary>
        public async Task SetCodeBarresAsync(IEnumerable<LigneEntreeSet> lines)
        {
            using var context = _dbContextFactory();
            var codesCourts = new Dictionary<Guid, int>();

            foreach (var line in lines)
            {
                var codeCourt = await GetCodeCourtAsync(context, line.ProduitId, codesCourts);
                var sequenceLot = await NextSequenceLotAsync(context, line.ProduitId);
                line.CodeBarre = FormatCodeBarre(codeCourt, sequenceLot);
            }
        }

        /// <summary>
        /// Walks the whole InnerException chain, because the PostgresException can sit at any depth
        /// under EF's wrapper. It matches only a unique violation on the barcode index.
        /// </summary>
        private static bool EstCollisionCodeBarre(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is PostgresException pg
                    && pg.SqlState == "23505"
                    && pg.ConstraintName == "IX_LigneEntrees_CodeBarre")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A primary-key collision on LigneEntrees is retried once, after realigning the sequence.
        /// A second failure, or any other DbUpdateException, goes to the caller.
        /// </summary>
        public async Task<LigneEntreeSet> ValiderNouveauAsync(LigneEntreeSet ligneEntreeSet)
        {
            try
            {
                return await InsererNouveauAsync(ligneEntreeSet);
            }
            catch (DbUpdateException ex) when (EstCollisionCleLigneEntrees(ex))
            {
                // La première tentative échoue parce que la SEQUENCE est en retard, pas parce que le
                // lot est en double : aucune ligne ne nous attend. Le recalage fixe la cause et rend
                // le nouvel Id — pas de faux positif, le lot est bien enregistré cette fois.
                await RealignerSequenceLigneEntreesAsync();
                return await InsererNouveauAsync(ligneEntreeSet);
            }
        }

        /// <summary>
        /// Flags the stock row only while the lot belongs to an inventory that is not closed, and
        /// only for the lot's own depot. A closed inventory leaves the flag untouched.
        /// </summary>
        public async Task MarquerCompteSiInventaireOuvertAsync(int ligneEntreeId)
        {
            using var context = _dbContextFactory();

            const string sqlCheckInventaire = @"
                SELECT EXISTS (
                    SELECT 1 FROM ""InventaireSets"" i
                    INNER JOIN ""LigneInventaireSets"" l ON l.""InventairesSetId"" = i.""Id""
                    WHERE l.""LigneEntreeSetId"" = @p0 AND i.""DateCloture"" IS NULL
                ) AS ""Value""";

            bool dansInventaire = await context.Database
                .SqlQueryRaw<bool>(sqlCheckInventaire, ligneEntreeId)
                .FirstOrDefaultAsync();

            if (dansInventaire)
            {
                int depotId = await context.Database
                    .SqlQueryRaw<int>(@"SELECT ""DepotSetId"" AS ""Value"" FROM ""LigneEntrees"" WHERE ""Id"" = @p0", ligneEntreeId)
                    .FirstOrDefaultAsync();

                await context.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE \"Stock\" SET \"IsInventoried\" = true WHERE \"LigneEntreeSetId\" = {ligneEntreeId} AND \"DepotSetId\" = {depotId}");
            }
        }

        /// <summary>
        /// Only the direct inner exception is checked, and only for a unique violation (23505) on
        /// the primary key. A barcode-index violation does not match, so it is not retried.
        /// </summary>
        private static bool EstCollisionCleLigneEntrees(DbUpdateException ex)
        {
            return ex.InnerException is PostgresException pg
                && pg.SqlState == "23505"
                && pg.ConstraintName == "PK_LigneEntrees";
        }

        /// <summary>
        /// The sequence is only ever raised, to MAX(Id) with is_called = true, so the next nextval
        /// gives MaxId + 1. It does nothing when the column has no owned sequence, when the table
        /// is empty, or when the sequence is already ahead.
        /// </summary>
        private async Task RealignerSequenceLigneEntreesAsync()
        {
            using var context = _dbContextFactory();

            // Jamais RESTART : redonnerait 1 comme prochain Id et referait exploser les lots
            // historiques entre 1 et MaxId. setval monte seulement, ne touche rien sinon.
            await context.Database.ExecuteSqlRawAsync(@"
                DO $$
                DECLARE
                    seq   text := pg_get_serial_sequence('""LigneEntrees""', 'Id');
                    maxid bigint;
                    suiv  bigint;
                BEGIN
                    IF seq IS NULL THEN RETURN; END IF;
                    SELECT COALESCE(MAX(""Id""), 0) INTO maxid FROM ""LigneEntrees"";
                    IF maxid = 0 THEN RETURN; END IF;
                    -- Prochaine valeur que nextval rendrait.
                    EXECUTE format(
                        'SELECT CASE WHEN is_called THEN last_value ELSE last_value - 1 END FROM %s', seq)
                        INTO suiv;
                    IF suiv < maxid THEN
                        PERFORM setval(seq, maxid, true);
                    END IF;
                END $$;");
        }

        /// <summary>
        /// Inserts the lot in the principal depot with its whole quantity in stock, then stamps the
        /// barcode. Both saves run in one transaction, so if the CodeCourt lookup, the sequence
        /// reservation or the second save throws before CommitAsync, the row is not committed
        /// without a barcode. SingleAsync throws if ProduitId matches no product.
        /// </summary>
        private async Task<LigneEntreeSet> InsererNouveauAsync(LigneEntreeSet ligneEntreeSet)
        {
            using var context = _dbContextFactory();

            ligneEntreeSet.DepotSetId = Modules.Configurations.Depots.DepotsCache.PrincipalId;
            ligneEntreeSet.QteStock = ligneEntreeSet.Qte;
            // Resetting Id makes the database assign the key. Without it, the retry in
            // ValiderNouveauAsync would send the same colliding Id again.
            ligneEntreeSet.Id = 0;

            var transaction = await context.Database.BeginTransactionAsync();
            var entry = await context.AddAsync(ligneEntreeSet);
            await context.SaveChangesAsync();
            var codeCourt = await context.Set<ProduitSet>()
                .Where(p => p.Id == ligneEntreeSet.ProduitId)
                .Select(p => p.CodeCourt)
                .SingleAsync();
            var sequenceLot = await NextSequenceLotAsync(context, ligneEntreeSet.ProduitId);
            ligneEntreeSet.CodeBarre = FormatCodeBarre(codeCourt, sequenceLot);
            context.Update(ligneEntreeSet);
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            return entry?.Entity;
        }

        /// <summary>
        /// Five-digit CodeCourt, the separator, then a lot number padded to at least three digits.
        /// CodeCourt 27 with lot 42 gives 00027L042. Lot 1234 gives 00027L1234, since D3 pads but
        /// never truncates. The regex in NextSequenceLotAsync accepts any digit count after the L.
        /// </summary>
        private static string FormatCodeBarre(int codeCourt, int sequenceLot) =>
            $"{codeCourt:D5}{SeparateurLot}{sequenceLot:D3}";

        private static async Task<int> GetCodeCourtAsync(DbContext context, Guid produitId, Dictionary<Guid, int> cache)
        {
            if (cache.TryGetValue(produitId, out var cached)) return cached;
            var codeCourt = await context.Set<ProduitSet>()
                .Where(p => p.Id == produitId)
                .Select(p => p.CodeCourt)
                .SingleAsync();
            cache[produitId] = codeCourt;
            return codeCourt;
        }

        private static async Task<int> NextSequenceLotAsync(DbContext context, Guid produitId)
        {
            // Reserves the next lot number in a single UPDATE … RETURNING, so two callers racing
            // on the same product get different values. GREATEST takes the larger of the stored
            // counter and the highest numeric suffix already used with this product's prefix. For
            // example, a counter at 41 with an existing 00027L045 returns 46 and stores 46.
            // COALESCE makes a prefix with no matching code count as 0. The UPDATE runs outside
            // any caller transaction unless one is open on this context, so a number once returned
            // stays used even if the lot is never saved.
            return (await context.Database
                .SqlQuery<int>($@"
                    UPDATE ""Produits"" p
                    SET ""DernierSequenceLot"" = GREATEST(
                            p.""DernierSequenceLot"",
                            COALESCE((
                                SELECT MAX(CAST(split_part(l.""CodeBarre"", 'L', 2) AS integer))
                                FROM ""LigneEntrees"" l
                                -- Volontairement PAS restreint à ce produit : l'indice unique
                                -- porte sur le code-barre SEUL. Un lot re-pointé par une fusion
                                -- de produits garde le préfixe de l'ancien ; le limiter au produit
                                -- courant le rendrait invisible ici et laisserait la collision.
                                WHERE l.""CodeBarre"" ~ ('^' || lpad(p.""CodeCourt""::text, 5, '0') || 'L[0-9]+$')
                            ), 0)
                        ) + 1
                    WHERE p.""Id"" = {produitId}
                    RETURNING p.""DernierSequenceLot""")
                .ToListAsync()).Single();
        }

        /// <summary>
        /// The next number here is the highest numeric suffix under this prefix plus one, and 1
        /// when none exists. With 00027L007 and 00027L012 present, the lots become 013, 014 and so
        /// on, in load order. The product's DernierSequenceLot counter is not updated here. The
        /// GREATEST in NextSequenceLotAsync catches up from the stored codes on its next call.
        /// int.Parse throws if a code with this prefix has a non-numeric tail. The caller owns the
        /// context, and SaveChangesAsync runs in it.
        /// </summary>
        public static async Task<int> RegenererCodesBarresLotsAsync(
            DbContext context,
            Guid produitId,
            IReadOnlyCollection<int> lotIds)
        {
            // Returns 0 for an empty list without touching the database.
            if (lotIds.Count == 0) return 0;

            var prefix = (await context.Set<ProduitSet>()
                    .Where(p => p.Id == produitId)
                    .Select(p => p.CodeCourt)
                    .FirstAsync())
                .ToString("D5");

            var maxSeq = await context.Set<LigneEntreeSet>()
                .Where(l => l.CodeBarre.StartsWith(prefix + SeparateurLot))
                .Select(l => l.CodeBarre)
                .ToListAsync();
            // Example: no existing code under the prefix gives nextSeq 1, so the first lot gets
            // 00027L001.
            var nextSeq = (maxSeq.Count == 0
                    ? 0
                    : maxSeq.Select(code => int.Parse(code[(prefix.Length + 1)..])).Max())
                + 1;

            var lots = await context.Set<LigneEntreeSet>()
                .Where(l => lotIds.Contains(l.Id))
                .ToListAsync();
            foreach (var lot in lots)
            {
                lot.CodeBarre = prefix + SeparateurLot + nextSeq.ToString("D3");
                nextSeq++;
            }
            await context.SaveChangesAsync();
            return lots.Count;
        }

        #region Read

        /// <summary>
        /// Only lots with positive stock in the given depot are returned, so a sold-out lot does
        /// not scan at the till. The depot defaults to 1.
        /// </summary>
        public async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoByCodeBarreAsync(string codebarre, int depotSetId = 1)
        {
            using var context = _dbContextFactory();

            // Pas de IsVrac !=. Tous les lots (filet + recadre + vrai DCI) sont scannables en
            // caisse, qu'ils fassent partie ou non d'un groupe restaurant. La distinction
            // bloc/petit (= IsVrac) ne sert qu'au stock detail et à la sortie quantite-only.
            var result = await context.Set<StockSet>()
                .Where(s => s.DepotSetId == depotSetId && s.Qte > 0 && s.LigneEntreeSet.CodeBarre == codebarre)
                .Select(Produits.Lots.StockRepository.StockSetToLigneStockDtoSelector)
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Same projection and stock filter as the barcode lookup, matched on the exact sale price.
        /// </summary>
        public async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoByPrixAsync(decimal prix, int depotSetId = 1)
        {
            using var context = _dbContextFactory();

            var result = await context.Set<StockSet>()
                .Where(s => s.DepotSetId == depotSetId && s.Qte > 0 && s.LigneEntreeSet.PrixVente == prix)
                .Select(Produits.Lots.StockRepository.StockSetToLigneStockDtoSelector)
                .ToListAsync();

            return result;
        }

        /// <param name="inclureLotsSansStock">
        /// Conserve les lignes d'entrée sans <c>Stocks</c> rattaché au dépôt (requête en
        /// <c>GroupJoin</c>). Option destinée aux consultations historisées, jamais à la vente :
        /// une ligne sans stock ne doit pas pouvoir être vendue.
        /// </param>
        public async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoByProduitAsync(ForeignKeyEntity<Guid> produit, int depotSetId = 1, bool inclureLotsSansStock = false)
        {
            using var context = _dbContextFactory();
            return await context.Set<StockSet>()
                .Where(s => s.LigneEntreeSet.ProduitId == produit.Id && s.DepotSetId == depotSetId && (inclureLotsSansStock || s.Qte > 0))
                .Select(Produits.Lots.StockRepository.StockSetToLigneStockDtoSelector)
                .ToListAsync();
        }

        /// <summary>
        /// Returns are matched on lot fields, not on stock rows. Quantite here is QteStock, and
        /// NouveauPrix is the lot's own Prix rather than GetPrixPara.
        /// </summary>
        public async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoRetourByCodeBarreAsync(string codebarre)
        {
            using var context = _dbContextFactory();

            // Filtre identique à la gamme Sorties utilisée aux détails de la
            // fiche Produits. COALESCE(IsFullPrice, false) : IsFullPrice est
            // nullable côté modèle (cf. LigneEntreeConversions) et NULL =
            // anonyme (legacy). On l'exclut explicitement ici.
            // IsVrac est exposé pour le caller (rendu multi-DCI côté admin retour),
            // mais le filtre principal reste sur les bloques (PetitsCount = 0).
            var result = await context.Set<LigneEntreeSet>()
                .Where(s => s.CodeBarre == codebarre
                         && s.Lot != null && s.Lot != "")
                .OrderByDescending(s => s.Id)
                .Select(LotVersDto)
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Same filters and projection as the barcode return lookup, matched on the exact sale
        /// price.
        /// </summary>
        public async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoRetourByPrixAsync(decimal prix)
        {
            using var context = _dbContextFactory();

            var result = await context.Set<LigneEntreeSet>()
                .Where(s => s.PrixVente == prix
                         && s.Lot != null && s.Lot != "")
                .OrderByDescending(s => s.Id)
                .Select(LotVersDto)
                .ToListAsync();

            return result;
        }

        public async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoRetourByProduitAsync(ForeignKeyEntity<Guid> produit)
        {
            using var context = _dbContextFactory();

            // Pas de filtre Stock.Qte > 0 pour le retour : un produit peut être
            // entièrement vendu (stock à 0) au moment où le client revient avec
            // une boîte. La gamme fiche Produits (Sorties) inclut aussi les
            // entrées sans stock, on aligne ici.
            var result = await context.Set<LigneEntreeSet>()
                .Where(s => s.ProduitId == produit.Id
                         && s.Lot != null && s.Lot != "")
                .OrderByDescending(s => s.Id)
                .Select(LotVersDto)
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Lecture pure pour l'alerte de péremption au login : charge tous les lots
        /// dont <c>Expiration</c> est non null et antérieure à aujourd'hui, sans
        /// filtre de stock (un lot à 0 reste informatif pour la purge). Les dates
        /// nulles (anonyme) sont exclues.
        /// </summary>
        public async Task<IEnumerable<LigneStockDto>> GetLotsPerimesAsync()
        {
            using var context = _dbContextFactory();

            // DateTime.Today is local midnight, and the comparison is strict, so a lot expiring
            // today is not listed yet.
            var today = DateTime.Today;

            var result = await context.Set<LigneEntreeSet>()
                .Where(s => s.Expiration != null && s.Expiration < today)
                .OrderBy(s => s.Expiration)
                .Select(LotVersDto)
                .ToListAsync();

            return result;
        }

        public async Task<List<AchatHistoriqueDto>> GetAchatHistoriqueAsync(Guid produitId, int take, System.Threading.CancellationToken ct = default)
        {
            using var context = _dbContextFactory();

            // Ties on DocDate fall back to the newest Id, so Take always cuts at a stable point.
            var result = await context.Set<LigneEntreeSet>()
                .Where(l => l.ProduitId == produitId)
                .OrderByDescending(l => l.Entree.DateEntree)
                .ThenByDescending(l => l.Id)
                .Take(take)
                .Select(l => new AchatHistoriqueDto
                {
                    Date = l.Entree.DateEntree,
                    Fournisseur = (l.Entree as EntreeFournisseurSet).Fournisseur.Nom,
                    EstFournisseur = l.Entree is EntreeFournisseurSet,
                    Qte = l.Qte,
                    PrixAchat = l.Net,
                    PrixVente = l.PrixVente,
                    MargePourcent = l.MargeReellePourcent,
                    Observation = l.Observation,
                    EntreeObservation = l.Entree.Observation,
                })
                .ToListAsync(ct);

            return result;
        }

        public async Task<IEnumerable<ForeignKeyEntity>> GetLigneEntreeSetsWithReclamationByFournisseurAsync(Guid fournisseurId)
        {
            using var context = _dbContextFactory();

            // Claims that are empty or only whitespace are excluded, as are claims marked settled.
            var result = await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Where(l =>
                    !string.IsNullOrEmpty(l.Reclamation.Trim()) &&
                    !l.IsReclamationRegle &&
                    (l.Entree as EntreeFournisseurSet).FournisseurId == fournisseurId)
                .Select(l => new ForeignKeyEntity
                {
                    Id = l.Id,
                    Value = l.Produit.NomCommercial
                })
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Construit le jeu de lots-candidats pour le matcher Chifa :
        /// reclamations fournisseurs ouvertes (scope EntreeFournisseurSet)
        /// + lots courants avec stock > 0 pour le depot donne.
        /// Transmis en parametre au CHIFAPriceAuditService du module pour
        /// preserver l'isolation Stock/CHIFA (le module CHIFA ne connait
        /// pas la table LigneEntrees en interne).
        /// </summary>
        public async Task<LotsPourSuggestionChifa> GetLotsPourSuggestionChifaAsync(IReadOnlyCollection<int> ligneEntreeIds, int depotSetId, System.Threading.CancellationToken ct = default, IReadOnlyDictionary<string, IReadOnlyList<string>> equivalentsParCodeCnas = null)
        {
            using var context = _dbContextFactory();
            var produitParLigne = await context.Set<LigneEntreeSet>().AsNoTracking()
                .Where(l => ligneEntreeIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.ProduitId, ct);
            var produitIds = produitParLigne.Values.Distinct().ToList();
            var codes = await context.Set<SPMedicament>().AsNoTracking()
                .Where(m => produitIds.Contains(m.Id) && m.CodeCNAS != null).Select(m => m.CodeCNAS).ToListAsync(ct);
            // Lots of equivalent generics are offered alongside the basket's own products.
            var equivalents = codes.SelectMany(c => equivalentsParCodeCnas != null && equivalentsParCodeCnas.TryGetValue(c, out var eq) ? eq : []).ToList();
            var stocks = await context.Set<StockSet>().AsNoTracking()
                .Include(s => s.LigneEntreeSet).ThenInclude(l => l.Produit)
                .Where(s => s.DepotSetId == depotSetId && s.Qte > 0 && s.LigneEntreeSet.Produit.Actif
                            && (produitIds.Contains(s.LigneEntreeSet.ProduitId) || equivalents.Contains((s.LigneEntreeSet.Produit as SPMedicament).CodeCNAS)))
                .ToListAsync(ct);
            foreach (var s in stocks) s.LigneEntreeSet.QteStock = s.Qte;
            return new LotsPourSuggestionChifa(produitParLigne,
                stocks.Select(s => s.LigneEntreeSet).GroupBy(l => l.ProduitId).ToDictionary(g => g.Key, g => g.ToList()));
        }

        /// <summary>
        /// Lots en stock du depot (hors vrac) dont le produit est un medicament actif,
        /// non supprime, avec un <c>CodeCNAS</c> direct (tarif pertinent pour la sortie).
        ///
        /// Distinct de <see cref="GetLotsPourSuggestionChifaAsync"/> : pas de
        /// rapprochement par nom, le CodeCNAS est lu directement sur le medicament.
        /// </summary>
        public async Task<List<LotStockTarifaire>> GetLotsMedicamentsEnStockAsync(
            int depotSetId,
            System.Threading.CancellationToken ct = default)
        {
            using var context = _dbContextFactory();

            // Non-bulk lots with positive stock whose product is an active, non-deleted medicine
            // with a non-empty CodeCNAS. A product that is not an SPMedicament casts to null and
            // is dropped.
            var lots = await context.Set<StockSet>()
                .AsNoTracking()
                .Where(s =>
                    s.DepotSetId == depotSetId &&
                    s.Qte > 0 &&
                    !s.LigneEntreeSet.IsVrac)
                .Select(s => new
                {
                    s.LigneEntreeSet,
                    Medicament = s.LigneEntreeSet.Produit as SPMedicament,
                    s.Qte,
                })
                .Where(x =>
                    x.Medicament != null &&
                    x.Medicament.Actif &&
                    !x.Medicament.IsDeleted &&
                    x.Medicament.CodeCNAS != null &&
                    x.Medicament.CodeCNAS != "")
                .Select(x => new LotStockTarifaire(
                    x.LigneEntreeSet.Id,
                    x.Medicament.Id,
                    x.Medicament.NomCommercial,
                    x.Medicament.CodeCNAS,
                    x.LigneEntreeSet.Lot,
                    x.LigneEntreeSet.PrixVente,
                    x.Qte,
                    x.LigneEntreeSet.Expiration))
                .ToListAsync(ct);

            return lots;
        }

        /// <summary>
        /// Compte les sorties qui referencent cette ligne d'entree. Sert a
        /// bloquer la suppression d'un lot deja utilise (sinon les sorties
        /// seraient orphelines ou la FK enterait l'operation).
        /// </summary>
        public async Task<int> CompterSortiesDuLotAsync(int ligneEntreeId, System.Threading.CancellationToken ct = default)
        {
            using var context = _dbContextFactory();
            // Zero means no outgoing line references the lot.
            return await context.Set<LigneSortieSet>()
                .AsNoTracking()
                .CountAsync(l => l.LigneEntreesId == ligneEntreeId, ct);
        }

        #endregion

        #region Avoir fournisseur

        /// <summary>
        /// Liste les lots d'un fournisseur eligibles a un avoir, du plus recent au plus ancien.
        ///
        /// Quatre handicaps qui se neutralisent :
        ///  1. BonEntreeSet sans FournisseurId : la FK porte TPH et l'enfant, on accede via l'entree.
        ///  2. LigneEntreeConversions DELETE InverseLigneEntrees puis DELETE LigneEntrees : une ligne
        ///     d'avoir supprime un lot logiquement (Qte=0, QteStock inchange, LigneEntreesId=NULL), donc
        ///     il n'existe pas physiquement. La FK perdure en NoAction, aucun ON DELETE. Donc on filtre
        ///     l'origine par Qte &gt; 0, pas par presence de l'enfant.
        ///  3. On part des lots de FACTURE, pas des lots SORTIS : un lot encore en stock peut faire l'objet
        ///     d'un avoir, seul le stock physique disponible est ensuite controle.
        ///  4. Legacy imports : InverseLigneEntrees peut contenir 2+ avoirs sur la meme origine.
        ///    On filtre donc InverseLigneEntrees pour ne compter que les avoirs avec Qte &gt; 0
        ///    (logiquement casses exclus), puis on soustrait via COALESCE.
        /// </summary>
        public async Task<List<ForeignKeyEntity>> GetLotsAvoirEligiblesAsync(Guid fournisseurId)
        {
            using var context = _dbContextFactory();

            // The remaining quantity is the invoice Qte minus the sum of credit-note children with
            // Qte > 0. For example, 10 invoiced with credit notes of 3 and 0 leaves 7, so the lot
            // is listed. No credit notes gives a null sum, treated as 0. Only invoices are
            // candidates; other document types of the same supplier are skipped. The same
            // expression is repeated in the label below, and both must change together.
            var result = await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Where(l => l.Entree is EntreeFournisseurSet
                            && ((EntreeFournisseurSet)l.Entree).FournisseurId == fournisseurId
                            && l.Entree.TypeEntree == TypeEntree.Facture
                            && l.Qte > 0)
                .Select(l => new { l.Id, l.Entree.DateEntree, l.Lot, l.Produit.NomCommercial, Reste = l.Qte - (context.Set<LigneAvoirSet>().Where(a => a.LigneEntreeSetId == l.Id && a.Qte > 0).Sum(a => (decimal?)a.Qte) ?? 0) })
                .Where(x => x.Reste > 0)
                .ToListAsync();
            return result.Select(x => new ForeignKeyEntity { Id = x.Id, Value = $"{x.DateEntree:dd/MM/yyyy} · Lot {x.Lot} · {x.NomCommercial} — Qte {x.Reste:0.##}" }).ToList();
        }

        /// <summary>
        /// Stock physique disponible pour avoir sur un lot donne, scope au depot du lot.
        /// Sert a brider le champ Qte du dialogue avoir.
        /// </summary>
        public async Task<decimal> GetStockDisponiblePourAvoirAsync(int ligneEntreeId)
        {
            using var context = _dbContextFactory();

            // DepotSetId is read as nullable. A missing lot and a lot without a depot both return
            // 0.
            var depotId = await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Where(l => l.Id == ligneEntreeId)
                .Select(l => l.DepotSetId)
                .FirstOrDefaultAsync();

            if (depotId == null) return 0m;

            // Sums every stock row of the lot in its own depot. No row gives 0, never null.
            return await context.Set<StockSet>()
                .AsNoTracking()
                .Where(s => s.LigneEntreeSetId == ligneEntreeId && s.DepotSetId == depotId)
                .SumAsync(s => (decimal?)s.Qte) ?? 0m;
        }

        #endregion
    }
}
