/*
 * Installs, as one raw SQL batch, the PostgreSQL functions and triggers that keep derived figures
 * in step with their source rows, and removes them on rollback. Up runs SqlUp and Down runs
 * SqlDown. Both are public constants, so the same text can be read outside the class. The triggers
 * chain: an entry or exit line writes a StockTransactions row, whose trigger recomputes lot, depot
 * and product stock. An entry row can write a till operation, whose trigger recomputes its session
 * and client. The write to SessionSet then fires the BEFORE trigger that sets the session's
 * difference.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// The SQL triggers the model declares (HasTrigger) and the comments describe, which no other
    /// migration creates. Each one recomputes the figure it owns from the rows it is made of, so a
    /// figure is right whatever the order of the writes:
    /// - stock: an entry line and a sale line write a stock movement; every movement recomputes the
    ///   lot's depot balance ("Stock"), the lot's QteStock and the product's QteStock
    ///   (trg_SyncStockFromTransactions);
    /// - supplier: TotalAchats = Σ TotalNetFacture of its supplier entries, TotalPayements = Σ of
    ///   its payments, Solde = SoldeInitial + TotalAchats − TotalPayements
    ///   (trg_EntreeSet_To_OperationsAndBalances, trg_UpdateFournisseur_On_PaiementChange,
    ///   trg_RecalculateFournisseurSolde_On_SoldeInitialChange); a purchase from a client also
    ///   writes its cash payment out of the till session;
    /// - till: a session's theoretical cash and card amounts follow its cash operations (same rule
    ///   as ReparerTheoriqueSessionsCloses), a client's Solde follows the operations made on its
    ///   account (credit out, payments in), and the session's difference is its counted amount less
    ///   the theoretical one (trg_UpdateClientAndSession_On_OperationCaisseChange,
    ///   trg_SessionSet_CalculateDifference).
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261201000000_TriggersStockSoldesCaisse")]
    public partial class TriggersStockSoldesCaisse : Migration
    {
        /// <summary>
        /// fn_recalculer_stock_lot rebuilds three figures from StockTransactions on every call. The
        /// first is the (depot, lot) Stock row, inserted with IsInventoried false when none exists.
        /// The second is the lot's QteStock across all depots, and the third is the product's
        /// QteStock across all its lots. Example: movements of +10 and −3 in depot 1 and +5 in
        /// depot 2 for one lot give Stock 7 for depot 1 and lot QteStock 12. On update the sync
        /// trigger recomputes both OLD and NEW, so moving a movement to another depot or lot
        /// corrects both sides.
        /// </summary>
        public const string SqlUp = """
CREATE OR REPLACE FUNCTION fn_recalculer_stock_lot(p_depot integer, p_lot integer) RETURNS void
LANGUAGE plpgsql AS $$
DECLARE
    v_qte numeric;
    v_produit uuid;
BEGIN
    SELECT COALESCE(SUM("Qte"), 0) INTO v_qte
      FROM "StockTransactions" WHERE "DepotSetId" = p_depot AND "LigneEntreeId" = p_lot;
    UPDATE "Stock" SET "Qte" = v_qte, "LastModifiedStock" = now()
     WHERE "DepotSetId" = p_depot AND "LigneEntreeSetId" = p_lot;
    IF NOT FOUND THEN
        INSERT INTO "Stock" ("DepotSetId", "LigneEntreeSetId", "Qte", "LastModifiedStock", "IsInventoried")
        VALUES (p_depot, p_lot, v_qte, now(), false);
    END IF;

    UPDATE "LigneEntrees" l
       SET "QteStock" = (SELECT COALESCE(SUM(t."Qte"), 0) FROM "StockTransactions" t WHERE t."LigneEntreeId" = p_lot)
     WHERE l."Id" = p_lot
    RETURNING l."ProduitId" INTO v_produit;

    UPDATE "Produits" p
       SET "QteStock" = (SELECT COALESCE(SUM(t."Qte"), 0)
                           FROM "StockTransactions" t
                           JOIN "LigneEntrees" l ON l."Id" = t."LigneEntreeId"
                          WHERE l."ProduitId" = v_produit)
     WHERE p."Id" = v_produit;
END $$;

CREATE OR REPLACE FUNCTION fn_sync_stock_from_transactions() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_stock_lot(OLD."DepotSetId", OLD."LigneEntreeId");
    END IF;
    IF TG_OP IN ('INSERT', 'UPDATE') THEN
        PERFORM fn_recalculer_stock_lot(NEW."DepotSetId", NEW."LigneEntreeId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_SyncStockFromTransactions" ON "StockTransactions";
CREATE TRIGGER "trg_SyncStockFromTransactions"
AFTER INSERT OR UPDATE OR DELETE ON "StockTransactions"
FOR EACH ROW EXECUTE FUNCTION fn_sync_stock_from_transactions();

-- An entry line brings its quantity into its depot; a change of quantity writes the difference.
CREATE OR REPLACE FUNCTION fn_ligne_entree_mouvement() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_type integer;
BEGIN
    IF TG_OP = 'INSERT' THEN
        SELECT CASE e."EntreeType"
                   WHEN 'EntreesEchangeRecuSet'   THEN 7   -- ENTREE_ECHANGE
                   WHEN 'EntreesAchatClientSet'   THEN 10  -- ENTREE_CLIENT
                   WHEN 'EntreeRegularisationSet' THEN 11  -- REGULARISATION
                   WHEN 'EntreeInventaireSet'     THEN 12  -- AJUSTEMENT_INVENTAIRE
                   ELSE 0                                  -- AJOUT_ACHAT_FOURNISSEUR
               END INTO v_type
          FROM "EntreeSet" e WHERE e."Id" = NEW."EntreeId";
        INSERT INTO "StockTransactions" ("DepotSetId", "Qte", "LastModified", "StockTransactionType", "LigneEntreeId")
        VALUES (NEW."DepotSetId", NEW."Qte", now(), COALESCE(v_type, 0), NEW."Id");
    ELSIF NEW."Qte" <> OLD."Qte" THEN
        INSERT INTO "StockTransactions" ("DepotSetId", "Qte", "LastModified", "StockTransactionType", "LigneEntreeId")
        VALUES (NEW."DepotSetId", NEW."Qte" - OLD."Qte", now(), 1 /* AJUSTEMENT_ACHAT_FOURNISSEUR */, NEW."Id");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_LigneEntrees_MouvementStock" ON "LigneEntrees";
CREATE TRIGGER "trg_LigneEntrees_MouvementStock"
AFTER INSERT OR UPDATE OF "Qte" ON "LigneEntrees"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_entree_mouvement();

-- A sale (or any exit) line takes its quantity out of its lot's depot; a change of quantity
-- writes the difference; deleting the line removes its movements (the stock comes back).
CREATE OR REPLACE FUNCTION fn_ligne_sortie_mouvement() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_type integer;
    v_depot integer;
BEGIN
    IF TG_OP = 'DELETE' THEN
        DELETE FROM "StockTransactions" WHERE "LigneSortieId" = OLD."Id";
        RETURN OLD;
    END IF;
    SELECT CASE s."Discriminator"
               WHEN 'SortieVenteChifaSet'      THEN 4   -- VENTE_CHIFA
               WHEN 'SortieEchangeEnvoyeSet'   THEN 8   -- SORTIE_ECHANGE
               WHEN 'SortieInventaireSet'      THEN 12  -- AJUSTEMENT_INVENTAIRE
               WHEN 'SortieProduitsAbimesSet'  THEN 17  -- PRODUIT_ABIME
               WHEN 'SortieProduitsPerimesSet' THEN 18  -- PRODUIT_PERIME
               ELSE 3                                   -- VENTE_LIBRE
           END INTO v_type
      FROM "Sorties" s WHERE s."Id" = NEW."SortieId";
    SELECT l."DepotSetId" INTO v_depot FROM "LigneEntrees" l WHERE l."Id" = NEW."LigneEntreesId";
    IF TG_OP = 'INSERT' THEN
        INSERT INTO "StockTransactions" ("DepotSetId", "Qte", "LastModified", "StockTransactionType", "LigneEntreeId", "LigneSortieId")
        VALUES (v_depot, -NEW."Qte", now(), COALESCE(v_type, 3), NEW."LigneEntreesId", NEW."Id");
    ELSIF NEW."Qte" <> OLD."Qte" THEN
        INSERT INTO "StockTransactions" ("DepotSetId", "Qte", "LastModified", "StockTransactionType", "LigneEntreeId", "LigneSortieId")
        VALUES (v_depot, OLD."Qte" - NEW."Qte", now(), COALESCE(v_type, 3), NEW."LigneEntreesId", NEW."Id");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_LigneSorties_MouvementStock" ON "LigneSorties";
CREATE TRIGGER "trg_LigneSorties_MouvementStock"
AFTER INSERT OR UPDATE OF "Qte" ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_sortie_mouvement();
DROP TRIGGER IF EXISTS "trg_LigneSorties_MouvementStock_Suppression" ON "LigneSorties";
CREATE TRIGGER "trg_LigneSorties_MouvementStock_Suppression"
BEFORE DELETE ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_sortie_mouvement();

-- Supplier figures.
CREATE OR REPLACE FUNCTION fn_recalculer_fournisseur(p_fournisseur uuid) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF p_fournisseur IS NULL THEN RETURN; END IF;
    UPDATE "Fournisseurs" f
       SET "TotalAchats" = a.total_achats,
           "TotalPayements" = p.total_paiements,
           "Solde" = f."SoldeInitial" + a.total_achats - p.total_paiements
      FROM (SELECT COALESCE(SUM(e."TotalNetFacture"), 0) AS total_achats
              FROM "EntreeSet" e
             WHERE e."EntreeType" = 'EntreeFournisseurSet' AND e."FournisseurId" = p_fournisseur) a,
           (SELECT COALESCE(SUM(pf."Montant"), 0) AS total_paiements
              FROM "PaiementFournisseurSets" pf WHERE pf."FournisseurId" = p_fournisseur) p
     WHERE f."Id" = p_fournisseur;
END $$;

CREATE OR REPLACE FUNCTION fn_entree_operations_soldes() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_fournisseur(OLD."FournisseurId");
    END IF;
    IF TG_OP IN ('INSERT', 'UPDATE') THEN
        IF TG_OP = 'INSERT' OR NEW."FournisseurId" IS DISTINCT FROM OLD."FournisseurId" THEN
            PERFORM fn_recalculer_fournisseur(NEW."FournisseurId");
        END IF;
        -- A purchase from a client is paid from the till: one cash-out operation per purchase,
        -- kept at the purchase's net total.
        IF NEW."EntreeType" = 'EntreesAchatClientSet' AND NEW."SessionSetId" IS NOT NULL THEN
            UPDATE "OperationCaisseSet"
               SET "Montant" = NEW."TotalNet", "SessionSetId" = NEW."SessionSetId"
             WHERE "EntreesAchatClientSetId" = NEW."Id";
            IF NOT FOUND THEN
                INSERT INTO "OperationCaisseSet" ("Montant", "MontantTPE", "TypeOperationCaisse", "MotifOperationCaisse",
                                                  "SessionSetId", "EntreesAchatClientSetId", "EmployeSetId", "Date")
                VALUES (NEW."TotalNet", 0, 1 /* Sortie */, 5 /* Depenses */,
                        NEW."SessionSetId", NEW."Id", NEW."EmployeSetId", now());
            END IF;
        END IF;
    END IF;
    IF TG_OP = 'DELETE' AND OLD."EntreeType" = 'EntreesAchatClientSet' THEN
        DELETE FROM "OperationCaisseSet" WHERE "EntreesAchatClientSetId" = OLD."Id";
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_EntreeSet_To_OperationsAndBalances" ON "EntreeSet";
CREATE TRIGGER "trg_EntreeSet_To_OperationsAndBalances"
AFTER INSERT OR UPDATE OR DELETE ON "EntreeSet"
FOR EACH ROW EXECUTE FUNCTION fn_entree_operations_soldes();

CREATE OR REPLACE FUNCTION fn_paiement_fournisseur_solde() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_fournisseur(OLD."FournisseurId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."FournisseurId" IS DISTINCT FROM OLD."FournisseurId") THEN
        PERFORM fn_recalculer_fournisseur(NEW."FournisseurId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_UpdateFournisseur_On_PaiementChange" ON "PaiementFournisseurSets";
CREATE TRIGGER "trg_UpdateFournisseur_On_PaiementChange"
AFTER INSERT OR UPDATE OR DELETE ON "PaiementFournisseurSets"
FOR EACH ROW EXECUTE FUNCTION fn_paiement_fournisseur_solde();

CREATE OR REPLACE FUNCTION fn_fournisseur_solde_initial() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    NEW."Solde" := NEW."SoldeInitial" + NEW."TotalAchats" - NEW."TotalPayements";
    RETURN NEW;
END $$;

DROP TRIGGER IF EXISTS "trg_RecalculateFournisseurSolde_On_SoldeInitialChange" ON "Fournisseurs";
CREATE TRIGGER "trg_RecalculateFournisseurSolde_On_SoldeInitialChange"
BEFORE INSERT OR UPDATE OF "SoldeInitial" ON "Fournisseurs"
FOR EACH ROW EXECUTE FUNCTION fn_fournisseur_solde_initial();

-- Till: session figures and client balances.
CREATE OR REPLACE FUNCTION fn_recalculer_session(p_session integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF p_session IS NULL THEN RETURN; END IF;
    UPDATE "SessionSet" s
       SET "MontantTheorique" = c.cash, "MontantTheoriqueTPE" = c.tpe
      FROM (SELECT COALESCE(SUM(CASE WHEN (o."ClientSetId" IS NULL OR o."TypeOperationCaisse" = 0)
                                     THEN CASE o."TypeOperationCaisse"
                                          WHEN 0 THEN o."Montant" - COALESCE(o."MontantTPE", 0)
                                          WHEN 1 THEN -o."Montant" END
                                     ELSE 0 END), 0) AS cash,
                   COALESCE(SUM(CASE WHEN o."TypeOperationCaisse" = 0
                                     THEN COALESCE(o."MontantTPE", 0) ELSE 0 END), 0) AS tpe
              FROM "OperationCaisseSet" o WHERE o."SessionSetId" = p_session) c
     WHERE s."Id" = p_session;
END $$;

CREATE OR REPLACE FUNCTION fn_recalculer_solde_client(p_client integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF p_client IS NULL THEN RETURN; END IF;
    UPDATE "Clients" c
       SET "Solde" = c."SoldeInitiale" + COALESCE((
               SELECT SUM(CASE o."TypeOperationCaisse" WHEN 1 THEN o."Montant" WHEN 0 THEN -o."Montant" ELSE 0 END)
                 FROM "OperationCaisseSet" o WHERE o."ClientSetId" = p_client), 0)
     WHERE c."Id" = p_client;
END $$;

CREATE OR REPLACE FUNCTION fn_operation_caisse_client_session() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_session(OLD."SessionSetId");
        PERFORM fn_recalculer_solde_client(OLD."ClientSetId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."SessionSetId" IS DISTINCT FROM OLD."SessionSetId") THEN
        PERFORM fn_recalculer_session(NEW."SessionSetId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."ClientSetId" IS DISTINCT FROM OLD."ClientSetId") THEN
        PERFORM fn_recalculer_solde_client(NEW."ClientSetId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_UpdateClientAndSession_On_OperationCaisseChange" ON "OperationCaisseSet";
CREATE TRIGGER "trg_UpdateClientAndSession_On_OperationCaisseChange"
AFTER INSERT OR UPDATE OR DELETE ON "OperationCaisseSet"
FOR EACH ROW EXECUTE FUNCTION fn_operation_caisse_client_session();

CREATE OR REPLACE FUNCTION fn_session_difference() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    NEW."MontantDifference" := NEW."MontantCloture" - NEW."MontantTheorique";
    RETURN NEW;
END $$;

DROP TRIGGER IF EXISTS "trg_SessionSet_CalculateDifference" ON "SessionSet";
CREATE TRIGGER "trg_SessionSet_CalculateDifference"
BEFORE INSERT OR UPDATE ON "SessionSet"
FOR EACH ROW EXECUTE FUNCTION fn_session_difference();
""";

        /// <summary>
        /// Triggers are dropped before the functions they execute, because PostgreSQL will not drop
        /// a function a trigger still uses unless CASCADE is given. Functions with parameters are
        /// named with their parameter types, as DROP FUNCTION requires, and IF EXISTS lets the
        /// batch succeed when some objects are already gone. Dropping them stops all recomputation;
        /// the stored figures keep their last computed values.
        /// </summary>
        public const string SqlDown = """
DROP TRIGGER IF EXISTS "trg_SessionSet_CalculateDifference" ON "SessionSet";
DROP TRIGGER IF EXISTS "trg_UpdateClientAndSession_On_OperationCaisseChange" ON "OperationCaisseSet";
DROP TRIGGER IF EXISTS "trg_RecalculateFournisseurSolde_On_SoldeInitialChange" ON "Fournisseurs";
DROP TRIGGER IF EXISTS "trg_UpdateFournisseur_On_PaiementChange" ON "PaiementFournisseurSets";
DROP TRIGGER IF EXISTS "trg_EntreeSet_To_OperationsAndBalances" ON "EntreeSet";
DROP TRIGGER IF EXISTS "trg_LigneSorties_MouvementStock_Suppression" ON "LigneSorties";
DROP TRIGGER IF EXISTS "trg_LigneSorties_MouvementStock" ON "LigneSorties";
DROP TRIGGER IF EXISTS "trg_LigneEntrees_MouvementStock" ON "LigneEntrees";
DROP TRIGGER IF EXISTS "trg_SyncStockFromTransactions" ON "StockTransactions";
DROP FUNCTION IF EXISTS fn_session_difference();
DROP FUNCTION IF EXISTS fn_operation_caisse_client_session();
DROP FUNCTION IF EXISTS fn_recalculer_solde_client(integer);
DROP FUNCTION IF EXISTS fn_recalculer_session(integer);
DROP FUNCTION IF EXISTS fn_fournisseur_solde_initial();
DROP FUNCTION IF EXISTS fn_paiement_fournisseur_solde();
DROP FUNCTION IF EXISTS fn_entree_operations_soldes();
DROP FUNCTION IF EXISTS fn_recalculer_fournisseur(uuid);
DROP FUNCTION IF EXISTS fn_ligne_sortie_mouvement();
DROP FUNCTION IF EXISTS fn_ligne_entree_mouvement();
DROP FUNCTION IF EXISTS fn_sync_stock_from_transactions();
DROP FUNCTION IF EXISTS fn_recalculer_stock_lot(integer, integer);
""";

        /// <summary>
        /// Every function uses CREATE OR REPLACE and every trigger is dropped if present before
        /// being created, so running the batch on a database that already has them replaces them
        /// instead of failing. The entry-line trigger writes the full Qte for a new line, typed
        /// from the parent's EntreeType, or 0 when no parent is found. A changed Qte writes NEW
        /// minus OLD as type 1; for example, 10 changed to 7 writes −3. Exit lines write the
        /// negated quantity and take their depot from the lot's entry line. Deleting an exit line
        /// removes its movements, which gives the stock back.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // fn_recalculer_fournisseur counts only EntreeFournisseurSet entries. For example,
            // SoldeInitial 100, entries 250 and payments 80 give Solde 270. On an entry update the
            // OLD supplier is always recomputed, and the NEW one only when FournisseurId changes,
            // since otherwise it is the same row. A client purchase with a session keeps one
            // linked till operation at TotalNet, or inserts one as cash out (1) with motif
            // Depenses (5). Deleting that purchase deletes its operation, which in turn fires the
            // till trigger.
            migrationBuilder.Sql(SqlUp);
        }

        /// <summary>
        /// Down only removes database objects; it changes no table data.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Session cash sums, over operations with no client or of type 0, Montant minus
            // MontantTPE for type 0 and −Montant for type 1. Card (TPE) sums MontantTPE of type 0
            // only. Example: a 1000 sale with 300 by card plus a 200 cash out gives cash 500 and
            // TPE 300. A client's Solde is SoldeInitiale plus type 1 amounts minus type 0 amounts.
            // Because the SessionSet trigger runs BEFORE UPDATE, each new MontantTheorique
            // immediately resets MontantDifference to MontantCloture minus it.
            migrationBuilder.Sql(SqlDown);
        }
    }
}
