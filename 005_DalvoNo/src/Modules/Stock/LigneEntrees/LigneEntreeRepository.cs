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
                    SELECT 1 FROM ""Inventaires"" i
                    INNER JOIN ""InventaireGroupes"" g ON g.""InventaireId"" = i.""Id""
                    INNER JOIN ""InventaireLignes"" l ON l.""GroupeId"" = g.""Id""
                    WHERE l.""LigneEntreeId"" = @p0 AND i.""IsClosed"" = false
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
                    $"UPDATE \"Stocks\" SET \"ModifieApresInventaire\" = true WHERE \"LigneEntreeSetId\" = {ligneEntreeId} AND \"DepotSetId\" = {depotId}");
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
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.LigneEntreeSetId,
                    CodeBarre = s.LigneEntreeSet.CodeBarre,
                    MedicamentNom = s.LigneEntreeSet.Produit.NomCommercial,
                    MedicamentId = s.LigneEntreeSet.Produit.Id,
                    MedicamentDosage = s.LigneEntreeSet.Produit.Dosage,
                    MedicamentForme = s.LigneEntreeSet.Produit.Forme,
                    Prix = s.LigneEntreeSet.PrixVente,
                    PrixHT = s.LigneEntreeSet.PrixHT,
                    Quantite = s.Qte,
                    Lot = s.LigneEntreeSet.Lot,
                    Expiration = s.LigneEntreeSet.Expiration,
                    NouveauPrix = GetPrixPara(s.LigneEntreeSet),
                    CodeCNAS = (s.LigneEntreeSet.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.LigneEntreeSet.IsVrac
                })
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
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.LigneEntreeSetId,
                    CodeBarre = s.LigneEntreeSet.CodeBarre,
                    MedicamentNom = s.LigneEntreeSet.Produit.NomCommercial,
                    MedicamentId = s.LigneEntreeSet.Produit.Id,
                    MedicamentDosage = s.LigneEntreeSet.Produit.Dosage,
                    MedicamentForme = s.LigneEntreeSet.Produit.Forme,
                    Prix = s.LigneEntreeSet.PrixVente,
                    PrixHT = s.LigneEntreeSet.PrixHT,
                    Quantite = s.Qte,
                    Lot = s.LigneEntreeSet.Lot,
                    Expiration = s.LigneEntreeSet.Expiration,
                    NouveauPrix = GetPrixPara(s.LigneEntreeSet),
                    CodeCNAS = (s.LigneEntreeSet.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.LigneEntreeSet.IsVrac
                })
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

            var query = context.Set<LigneEntreeSet>().Where(s => s.ProduitId == produit.Id);
            if (inclureLotsSansStock)
            {
                query = query.GroupJoin(
                        context.Set<StockSet>().Where(s => s.DepotSetId == depotSetId),
                        l => l.Id,
                        s => s.LigneEntreeSetId,
                        (l, stocks) => new { l, stocks })
                    .SelectMany(
                        x => x.stocks.DefaultIfEmpty(),
                        (x, s) => s != null ? s.LigneEntreeSet : new LigneEntreeSet
                        {
                            Id = x.l.Id,
                            CodeBarre = x.l.CodeBarre,
                            Produit = x.l.Produit,
                            PrixVente = x.l.PrixVente,
                            PrixHT = x.l.PrixHT,
                            TVA = x.l.TVA,
                            Lot = x.l.Lot,
                            Expiration = x.l.Expiration,
                            QteStock = x.l.QteStock,
                            IsFullPrice = x.l.IsFullPrice,
                        });
            }
            else
            {
                // Sale view: only lots with positive stock in this depot.
                query = query.Where(s => s.Stocks.Any(st => st.DepotSetId == depotSetId && st.Qte > 0));
            }

            var result = await query
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.Id,
                    CodeBarre = s.CodeBarre,
                    MedicamentNom = s.Produit.NomCommercial,
                    MedicamentId = s.Produit.Id,
                    MedicamentDosage = s.Produit.Dosage,
                    MedicamentForme = s.Produit.Forme,
                    Prix = s.PrixVente,
                    PrixHT = s.PrixHT,
                    Lot = s.Lot,
                    // Lecture = un seul chemin : on expose le STOCK, comme GetLigneEntreeDtoByCodeBarreAsync
                    // et celle d'après. Le retour prend un chemin séparé (les lots physiquement rentrés du
                    // client), si bien que ce que la caisse VEND n'est jamais l'admin retour.
                    Quantite = s.Stocks.Where(st => st.DepotSetId == depotSetId).Select(st => (decimal?)st.Qte).FirstOrDefault() ?? 0,
                    Expiration = s.Expiration,
                    NouveauPrix = GetPrixPara(s),
                    CodeCNAS = (s.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.IsVrac
                })
                .ToListAsync();

            return result;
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
                         && s.IsVracParent != true
                         && !s.TrashedAt.HasValue
                         && s.Lot != null && s.Lot != ""
                         && s.PetitsCount == 0
                         && (s.IsFullPrice ?? false))
                .OrderByDescending(s => s.Id)
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.Id,
                    CodeBarre = s.CodeBarre,
                    MedicamentNom = s.Produit.NomCommercial,
                    MedicamentId = s.Produit.Id,
                    MedicamentDosage = s.Produit.Dosage,
                    MedicamentForme = s.Produit.Forme,
                    Prix = s.PrixVente,
                    PrixHT = s.PrixHT,
                    Quantite = s.QteStock,
                    Lot = s.Lot,
                    Expiration = s.Expiration,
                    NouveauPrix = s.Prix,
                    CodeCNAS = (s.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.IsVrac,
                })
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
                         && s.IsVracParent != true
                         && !s.TrashedAt.HasValue
                         && s.Lot != null && s.Lot != ""
                         && s.PetitsCount == 0
                         && (s.IsFullPrice ?? false))
                .OrderByDescending(s => s.Id)
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.Id,
                    CodeBarre = s.CodeBarre,
                    MedicamentNom = s.Produit.NomCommercial,
                    MedicamentId = s.Produit.Id,
                    MedicamentDosage = s.Produit.Dosage,
                    MedicamentForme = s.Produit.Forme,
                    Prix = s.PrixVente,
                    PrixHT = s.PrixHT,
                    Quantite = s.QteStock,
                    Lot = s.Lot,
                    Expiration = s.Expiration,
                    NouveauPrix = s.Prix,
                    CodeCNAS = (s.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.IsVrac,
                })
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
                .Include(s => s.Stocks)
                .Where(s => s.ProduitId == produit.Id
                         && s.IsVracParent != true
                         && !s.TrashedAt.HasValue
                         && s.Lot != null && s.Lot != ""
                         && s.PetitsCount == 0
                         && (s.IsFullPrice ?? false))
                .OrderByDescending(s => s.Id)
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.Id,
                    CodeBarre = s.CodeBarre,
                    MedicamentNom = s.Produit.NomCommercial,
                    MedicamentId = s.Produit.Id,
                    MedicamentDosage = s.Produit.Dosage,
                    MedicamentForme = s.Produit.Forme,
                    Prix = s.PrixVente,
                    PrixHT = s.PrixHT,
                    Quantite = s.QteStock,
                    Lot = s.Lot,
                    Expiration = s.Expiration,
                    NouveauPrix = s.Prix,
                    CodeCNAS = (s.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.IsVrac,
                })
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
                .Select(s => new LigneStockDto
                {
                    LigneEntreeSetId = s.Id,
                    CodeBarre = s.CodeBarre,
                    MedicamentNom = s.Produit.NomCommercial,
                    MedicamentId = s.Produit.Id,
                    MedicamentDosage = s.Produit.Dosage,
                    MedicamentForme = s.Produit.Forme,
                    Prix = s.PrixVente,
                    PrixHT = s.PrixHT,
                    Quantite = s.QteStock,
                    Lot = s.Lot,
                    Expiration = s.Expiration,
                    NouveauPrix = GetPrixPara(s),
                    CodeCNAS = (s.Produit as SPMedicament).CodeCNAS,
                    IsVrac = s.IsVrac
                })
                .ToListAsync();

            return result;
        }

        public async Task<List<AchatHistoriqueDto>> GetAchatHistoriqueAsync(Guid produitId, int take, System.Threading.CancellationToken ct = default)
        {
            using var context = _dbContextFactory();

            // Ties on DocDate fall back to the newest Id, so Take always cuts at a stable point.
            var result = await context.Set<LigneEntreeSet>()
                .Where(l => l.ProduitId == produitId)
                .OrderByDescending(l => l.Entree.DocDate)
                .ThenByDescending(l => l.Id)
                .Take(take)
                .Select(l => new AchatHistoriqueDto
                {
                    LigneEntreeId = l.Id,
                    FournisseurId = (l.Entree as EntreeFournisseurSet).FournisseurId,
                    FournisseurNom = (l.Entree as EntreeFournisseurSet).Fournisseur.Nom,
                    DocDate = l.Entree.DocDate,
                    DocType = l.Entree.DocType,   // LEFT JOIN NULL pour Entree stub (LigneEntreeConversions)
                    Lot = l.Lot,
                    Expiration = l.Expiration,
                    Qte = l.Qte,
                    PrixHt = l.PrixHT,
                    PrixVente = l.PrixVente,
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
            // Claims are not restricted to the depot or to active products; only the stock lots
            // are. Every product, matched or not, still yields a candidate, with null CNAS fields
            // when no match was found.
            using var context = _dbContextFactory();

            // 1. Reclamations fournisseurs : gamme LigneEntreeSets WhereReclamationOuvert + EntreeFournisseur,
            //    enrichie du NomCommercial pour l'affichage de la popup. CodeCNAS remonte de la table des
            //    medicaments CHIFA via une seule requete groupee produitId -> codeCNAS -> matcher.
            var reclamations = await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Where(l =>
                    !string.IsNullOrWhiteSpace(l.Reclamation) &&
                    !l.IsReclamationRegle &&
                    l.Entree is EntreeFournisseurSet)
                .Select(l => new { l.Id, ProduitId = l.ProduitId, NomCommercial = l.Produit.NomCommercial })
                .ToListAsync(ct);

            // 2. Lots courants tenus en stock dans depotSetId, prix de vente > 0.
            var lotsStock = await context.Set<StockSet>()
                .AsNoTracking()
                .Where(s =>
                    s.DepotSetId == depotSetId &&
                    s.Qte > 0 &&
                    s.LigneEntreeSet.Produit.Actif && // produit MAÎTRE seulement : un lot rattaché à un produit désactivé ne s'applique à rien
                    (s.LigneEntreeSet.Produit as SPMedicament).CodeCNAS != null &&
                    (s.LigneEntreeSet.Produit as SPMedicament).CodeCNAS != "")
                .Select(s => new
                {
                    s.LigneEntreeSet.Id,
                    s.LigneEntreeSet.ProduitId,
                    s.LigneEntreeSet.Produit.NomCommercial,
                    CodeCNAS = (s.LigneEntreeSet.Produit as SPMedicament).CodeCNAS,
                    s.LigneEntreeSet.Lot,
                    s.LigneEntreeSet.PrixVente,
                    s.Qte,
                    s.LigneEntreeSet.Expiration,
                })
                .ToListAsync(ct);

            // 3. Resolution produitId -> codeCNAS via fuzzy match sur NomCommercial
            //    contre la table des medicaments CHIFA (scoped by depotSetId).
            //    On execute la requete pour TOUS les produitIds concernes (reclamations + stock).

            // Collecter tous les produitIds (reclamations + stock)
            var reclamationProduitIds = reclamations.Select(r => r.ProduitId);
            var stockProduitIds = lotsStock.Select(l => l.ProduitId);
            var allProduitIds = reclamationProduitIds
                .Concat(stockProduitIds)
                .Distinct()
                .ToList();

            // Une seule requete groupee pour tous les produitIds (elimine le N+1)
            var sql = @"
                SELECT
                    lin.""ProduitId"",
                    cm.""CodeCNAS"",
                    cm.""DesignationCNAS""
                FROM (
                    SELECT
                        lin2.""ProduitId"",
                        similarity(unaccent(mp.""NomCommercial""), unaccent(p.*::text)) AS score,
                        ROW_NUMBER() OVER(PARTITION BY lin2.""ProduitId"" ORDER BY score DESC) AS rn
                    FROM ""PPlist"" p
                    CROSS JOIN unnest(string_to_array(p.""MedicamentsList"", ';')) AS raw_name
                    CROSS JOIN LATERAL (SELECT NULLIF(trim(raw_name), '') AS p(p)) x
                    JOIN ""Produits"" lin2 ON lin2.""ProduitId"" = ANY(@p0)
                    JOIN ""Produits"" mp ON mp.""Id"" = lin2.""ProduitId""
                    WHERE p.""DepotSetId"" = @p1
                      AND mp.""IsDeleted"" = false
                      AND raw_name IS NOT NULL
                      AND raw_name != ''
                      AND (similarity(unaccent(mp.""NomCommercial""), unaccent(p.*::text))
                           + similarity(norm_main_product_name(mp.""NomCommercial""), norm_main_product_name(p.*::text)) * 2) / 3 > 0.6
                ) lin
                JOIN ""PPlist"" cm ON cm.""ProduitId"" = lin.""ProduitId""
                WHERE lin.rn = 1";

            // The array binds to @p0 and depotSetId to @p1. A product is kept only if (similarity
            // + 2 × normalised similarity) / 3 > 0.6. For example, 0.5 and 0.7 give 0.633 and
            // pass. rn = 1 keeps the best score per product.
            var cnasResults = await context.Database
                .SqlQueryRaw<PPlistMatchResult>(sql, allProduitIds.ToArray(), depotSetId)
                .ToListAsync(ct);

            // Construire le dictionnaire pour lookup O(1)
            var cnasDict = cnasResults.ToDictionary(
                r => r.ProduitId,
                r => new { r.CodeCNAS, r.DesignationCNAS });

            // 4. Assembler les DTOs finaux
            var lotsReclamation = reclamations
                .Select(r =>
                {
                    if (cnasDict.TryGetValue(r.ProduitId, out var match))
                    {
                        return new LotReclamationCandidat
                        {
                            LigneEntreeId = r.Id,
                            CodeCnasEffectif = match.CodeCNAS,
                            DesignationCnasEffective = match.DesignationCNAS,
                            NomCommercial = r.NomCommercial,
                        };
                    }
                    return new LotReclamationCandidat
                    {
                        LigneEntreeId = r.Id,
                        CodeCnasEffectif = null,
                        DesignationCnasEffective = null,
                        NomCommercial = r.NomCommercial,
                    };
                })
                .ToList();

            var lotsStockCourant = lotsStock
                .Select(l =>
                {
                    if (cnasDict.TryGetValue(l.ProduitId, out var match))
                    {
                        return new LotStockCandidat
                        {
                            LigneEntreeId = l.Id,
                            CodeCnasEffectif = match.CodeCNAS,
                            DesignationCnasEffective = match.DesignationCNAS,
                            NomCommercial = l.NomCommercial,
                            Lot = l.Lot,
                            PrixVente = l.PrixVente,
                            QteStock = l.Qte,
                            Expiration = l.Expiration,
                        };
                    }
                    return new LotStockCandidat
                    {
                        LigneEntreeId = l.Id,
                        CodeCnasEffectif = null,
                        DesignationCnasEffective = null,
                        NomCommercial = l.NomCommercial,
                        Lot = l.Lot,
                        PrixVente = l.PrixVente,
                        QteStock = l.Qte,
                        Expiration = l.Expiration,
                    };
                })
                .ToList();

            return new LotsPourSuggestionChifa
            {
                Reclamations = lotsReclamation,
                StockCourant = lotsStockCourant,
                Equivalents = equivalentsParCodeCnas,
            };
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
                            && ((EntreeFournisseurSet)l.Entree).DocType == EntreeFournisseurSet.DocTypeFacture
                            && l.Qte > 0
                            && (l.Qte - l.InverseLigneEntrees
                                                .Where(a => a.Entree is EntreeFournisseurSet
                                                            && ((EntreeFournisseurSet)a.Entree).DocType == EntreeFournisseurSet.DocTypeAvoir
                                                            && a.Qte > 0)
                                                .Sum(a => (decimal?)a.Qte)
                                                ?? 0) > 0)
                .Select(l => new ForeignKeyEntity
                {
                    Id = l.Id,
                    // Date + lot + qte disponible : une facture peut couvrir plusieurs lots du meme
                    // produit, sans le lot le choix etait un pari.
                    Value = $"{((EntreeFournisseurSet)l.Entree).DocDate:dd/MM/yyyy} · Lot {l.Lot} · {l.Produit.NomCommercial} — Qte {l.Qte - l.InverseLigneEntrees
                                        .Where(a => a.Entree is EntreeFournisseurSet
                                                    && ((EntreeFournisseurSet)a.Entree).DocType == EntreeFournisseurSet.DocTypeAvoir
                                                    && a.Qte > 0)
                                        .Sum(a => (decimal?)a.Qte)
                                        ?? 0}",
                })
                .ToListAsync();

            return result;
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
