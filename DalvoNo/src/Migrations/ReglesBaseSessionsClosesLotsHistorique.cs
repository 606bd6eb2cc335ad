/*
 * A migration whose Up runs one SQL script. The script replaces five PostgreSQL functions, adds a
 * BEFORE DELETE trigger on LigneEntrees and retypes some existing stock movements. Down drops that
 * trigger and runs the scripts of TriggersStockSoldesCaisse and ReglesBaseVentesEntreesCaisse. It
 * then re-runs only the sale-history function of SqlUp, with ClientNul replaced. Down therefore
 * cuts and edits SqlUp by exact text, so the history function's header and the ClientNul lines
 * must stay in SqlUp character for character.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// The database rules of TriggersStockSoldesCaisse, ReglesBaseVentesEntreesCaisse and
    /// SortieEvenements brought back to what the code expects:
    /// - the closed-session guard (SessionCloseeGuard) lets through a client merge (an operation
    ///   moved from one client to another leaves the till as it was) and the reversing entry of a
    ///   cancellation (AnnulationOperationCaisse), whose session's theoretical amount and difference
    ///   are recomputed;
    /// - a sale that changes gets back its cancelled operations, the cancellation going with them;
    /// - an unsold lot deleted (its line or its whole entry) takes its stock movements along and
    ///   its product's stock is recomputed;
    /// - a lot of an inventory entry is a reception (TraceStock), as are the movements already
    ///   written for such lots;
    /// - the sale history keeps a counter client null (HistoriqueVente: "comptoir").
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214000000_ReglesBaseSessionsClosesLotsHistorique")]
    public partial class ReglesBaseSessionsClosesLotsHistorique : Migration
    {
        /// <summary>
        /// These two select-list lines keep a null Avant or Apres for Client events, so a sale
        /// moved to or from the counter logs null, while every other event type turns null into an
        /// empty string. The text must match SqlUp exactly, leading spaces and line break included,
        /// because Down swaps it for a single COALESCE line. If it does not match, string.Replace
        /// changes nothing.
        /// </summary>
        private const string ClientNul = """
           CASE e.type WHEN 'Client' THEN e.avant ELSE COALESCE(e.avant, '') END,
           CASE e.type WHEN 'Client' THEN e.apres ELSE COALESCE(e.apres, '') END,
""";

        /// <summary>
        /// In fn_operation_caisse_session_close, setting dalvono.caisse_sync to on skips every
        /// check. Otherwise, on a closed session, a delete or a change to Montant, MontantTPE,
        /// TypeOperationCaisse, SessionSetId or to whether there is a client is refused with
        /// SQLSTATE 23001. An insert into a closed session is refused too, unless it carries
        /// OperationAnnuleeId. Client credits (type 1 with a client) are exempt. Example: moving an
        /// operation of a closed session from client 5 to client 7 passes, as ClientSetId IS NULL
        /// stays false. Moving it to no client is refused.
        /// </summary>
        public const string SqlUp = """
-- A cash operation on a closed session: refused when it would move the session's figures
-- (everything but a credit on a client's account; which client an operation has moves nothing,
-- only whether it has one), unless the caller syncs the till (dalvono.caisse_sync, as
-- ReparerTheoriqueSessionsCloses). A cancellation is recorded there all the same: the session's
-- theoretical amount and difference follow.
CREATE OR REPLACE FUNCTION fn_operation_caisse_session_close() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF COALESCE(current_setting('dalvono.caisse_sync', true), '') = 'on' THEN
        RETURN COALESCE(NEW, OLD);
    END IF;
    IF TG_OP IN ('UPDATE', 'DELETE') AND NOT (OLD."TypeOperationCaisse" = 1 AND OLD."ClientSetId" IS NOT NULL)
       AND EXISTS (SELECT 1 FROM "SessionSet" s WHERE s."Id" = OLD."SessionSetId" AND s."DateCloture" IS NOT NULL)
       AND (TG_OP = 'DELETE' OR (OLD."Montant", OLD."MontantTPE", OLD."TypeOperationCaisse", OLD."SessionSetId", OLD."ClientSetId" IS NULL)
                                IS DISTINCT FROM (NEW."Montant", NEW."MontantTPE", NEW."TypeOperationCaisse", NEW."SessionSetId", NEW."ClientSetId" IS NULL)) THEN
        RAISE EXCEPTION 'La session de caisse n° % est clôturée : l''opération ne peut plus y être modifiée.', OLD."SessionSetId"
              USING ERRCODE = '23001';
    END IF;
    IF TG_OP IN ('INSERT', 'UPDATE') AND NOT (NEW."TypeOperationCaisse" = 1 AND NEW."ClientSetId" IS NOT NULL)
       AND (CASE TG_OP WHEN 'INSERT' THEN NEW."OperationAnnuleeId" IS NULL
                       ELSE (OLD."Montant", OLD."MontantTPE", OLD."TypeOperationCaisse", OLD."SessionSetId", OLD."ClientSetId" IS NULL)
                            IS DISTINCT FROM (NEW."Montant", NEW."MontantTPE", NEW."TypeOperationCaisse", NEW."SessionSetId", NEW."ClientSetId" IS NULL) END)
       AND EXISTS (SELECT 1 FROM "SessionSet" s WHERE s."Id" = NEW."SessionSetId" AND s."DateCloture" IS NOT NULL) THEN
        RAISE EXCEPTION 'La session de caisse n° % est clôturée : l''enregistrement ne peut pas y être rattaché.', NEW."SessionSetId"
              USING ERRCODE = '23001';
    END IF;
    RETURN COALESCE(NEW, OLD);
END $$;

-- A sale's cash operations (ReglesBaseVentesEntreesCaisse): the receipt and the credit given to
-- the client, each rewritten in place; one that was cancelled is recreated instead.
CREATE OR REPLACE FUNCTION fn_sortie_operations() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_motif integer;
    v_versement numeric;
    v_credit numeric;
BEGIN
    IF NEW."Discriminator" NOT IN ('SortieVenteLibreSet', 'SortieVenteChifaSet') THEN
        RETURN NULL;
    END IF;
    IF TG_OP = 'UPDATE'
       AND NEW."TotalNet" IS NOT DISTINCT FROM OLD."TotalNet"
       AND NEW."Versement" IS NOT DISTINCT FROM OLD."Versement"
       AND NEW."MontantTPE" IS NOT DISTINCT FROM OLD."MontantTPE"
       AND NEW."ClientSetId" IS NOT DISTINCT FROM OLD."ClientSetId"
       AND NEW."SessionSetId" IS NOT DISTINCT FROM OLD."SessionSetId"
       AND NEW."IsInstance" IS NOT DISTINCT FROM OLD."IsInstance"
       AND NEW."IsInstanceReglee" IS NOT DISTINCT FROM OLD."IsInstanceReglee" THEN
        RETURN NULL;
    END IF;

    v_motif := CASE NEW."Discriminator" WHEN 'SortieVenteChifaSet' THEN 1 ELSE 0 END;

    -- A sale that changes (a client merge, dalvono.fusion, from one client to another, does not)
    -- gets back the operations of its own that were cancelled: each is recreated below and its
    -- cancellation goes with it (AnnulationOperationCaisse).
    IF TG_OP = 'UPDATE'
       AND ((NEW."TotalNet", NEW."Versement", NEW."MontantTPE", NEW."ClientSetId" IS NULL, NEW."SessionSetId", NEW."IsInstance", NEW."IsInstanceReglee")
           IS DISTINCT FROM (OLD."TotalNet", OLD."Versement", OLD."MontantTPE", OLD."ClientSetId" IS NULL, OLD."SessionSetId", OLD."IsInstance", OLD."IsInstanceReglee")
            OR (NEW."ClientSetId" IS DISTINCT FROM OLD."ClientSetId" AND COALESCE(current_setting('dalvono.fusion', true), '') <> 'on')) THEN
        DELETE FROM "OperationCaisseSet" o
         WHERE o."SortieId" = NEW."Id" AND o."MotifOperationCaisse" = v_motif AND o."OperationAnnuleeId" IS NULL
           AND ((o."TypeOperationCaisse" = 0 AND v_motif = 0) OR (o."TypeOperationCaisse" = 1 AND o."ClientSetId" IS NOT NULL))
           AND EXISTS (SELECT 1 FROM "OperationCaisseSet" a WHERE a."OperationAnnuleeId" = o."Id");
    END IF;

    -- The receipt: what the client handed over (card share apart), into the sale's session.
    -- The CHIFA screen books its payment itself (ChifaIntegreViewModel).
    v_versement := CASE WHEN v_motif = 0 AND NEW."SessionSetId" IS NOT NULL
                        THEN COALESCE(NEW."Versement", 0) ELSE 0 END;
    IF v_versement <> 0 THEN
        UPDATE "OperationCaisseSet"
           SET "Montant" = v_versement, "MontantTPE" = COALESCE(NEW."MontantTPE", 0),
               "SessionSetId" = NEW."SessionSetId", "ClientSetId" = NEW."ClientSetId",
               "EmployeSetId" = COALESCE("EmployeSetId", NEW."EmployeSetId")
         WHERE "SortieId" = NEW."Id" AND "TypeOperationCaisse" = 0 AND "MotifOperationCaisse" = v_motif
           AND "OperationAnnuleeId" IS NULL
           AND ("Montant", "MontantTPE", "SessionSetId", "ClientSetId")
               IS DISTINCT FROM (v_versement, COALESCE(NEW."MontantTPE", 0), NEW."SessionSetId", NEW."ClientSetId");
        IF NOT FOUND AND NOT EXISTS (SELECT 1 FROM "OperationCaisseSet"
                                      WHERE "SortieId" = NEW."Id" AND "TypeOperationCaisse" = 0
                                        AND "MotifOperationCaisse" = v_motif AND "OperationAnnuleeId" IS NULL) THEN
            INSERT INTO "OperationCaisseSet" ("Montant", "MontantTPE", "TypeOperationCaisse", "MotifOperationCaisse",
                                              "SessionSetId", "ClientSetId", "SortieId", "EmployeSetId", "Date")
            VALUES (v_versement, COALESCE(NEW."MontantTPE", 0), 0, v_motif,
                    NEW."SessionSetId", NEW."ClientSetId", NEW."Id", NEW."EmployeSetId", NEW."Date");
        END IF;
    ELSE
        DELETE FROM "OperationCaisseSet" o
         WHERE o."SortieId" = NEW."Id" AND o."TypeOperationCaisse" = 0 AND o."MotifOperationCaisse" = v_motif
           AND o."OperationAnnuleeId" IS NULL AND v_motif = 0
           AND NOT EXISTS (SELECT 1 FROM "OperationCaisseSet" a WHERE a."OperationAnnuleeId" = o."Id");
    END IF;

    -- The credit: the sale's net on the client's account (the receipt above pays it back);
    -- none without a client, none for a CHIFA instance still waiting.
    v_credit := CASE WHEN NEW."ClientSetId" IS NOT NULL AND NEW."SessionSetId" IS NOT NULL
                          AND NOT (v_motif = 1 AND COALESCE(NEW."IsInstance", false)
                                   AND NOT COALESCE(NEW."IsInstanceReglee", false))
                     THEN NEW."TotalNet" ELSE 0 END;
    IF v_credit <> 0 THEN
        UPDATE "OperationCaisseSet"
           SET "Montant" = v_credit, "SessionSetId" = NEW."SessionSetId", "ClientSetId" = NEW."ClientSetId",
               "EmployeSetId" = COALESCE("EmployeSetId", NEW."EmployeSetId")
         WHERE "SortieId" = NEW."Id" AND "TypeOperationCaisse" = 1 AND "MotifOperationCaisse" = v_motif
           AND "ClientSetId" IS NOT NULL AND "OperationAnnuleeId" IS NULL
           AND ("Montant", "SessionSetId", "ClientSetId")
               IS DISTINCT FROM (v_credit, NEW."SessionSetId", NEW."ClientSetId");
        IF NOT FOUND AND NOT EXISTS (SELECT 1 FROM "OperationCaisseSet"
                                      WHERE "SortieId" = NEW."Id" AND "TypeOperationCaisse" = 1
                                        AND "MotifOperationCaisse" = v_motif AND "ClientSetId" IS NOT NULL
                                        AND "OperationAnnuleeId" IS NULL) THEN
            INSERT INTO "OperationCaisseSet" ("Montant", "MontantTPE", "TypeOperationCaisse", "MotifOperationCaisse",
                                              "SessionSetId", "ClientSetId", "SortieId", "EmployeSetId", "Date")
            VALUES (v_credit, 0, 1, v_motif,
                    NEW."SessionSetId", NEW."ClientSetId", NEW."Id", NEW."EmployeSetId", NEW."Date");
        END IF;
    ELSE
        DELETE FROM "OperationCaisseSet" o
         WHERE o."SortieId" = NEW."Id" AND o."TypeOperationCaisse" = 1 AND o."MotifOperationCaisse" = v_motif
           AND o."ClientSetId" IS NOT NULL AND o."OperationAnnuleeId" IS NULL
           AND NOT EXISTS (SELECT 1 FROM "OperationCaisseSet" a WHERE a."OperationAnnuleeId" = o."Id");
    END IF;
    RETURN NULL;
END $$;

-- A lot's figures (TriggersStockSoldesCaisse), but for the lot on its way out
-- (dalvono.lot_supprime, see fn_ligne_entree_mouvement).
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
     WHERE l."Id" = p_lot AND p_lot::text IS DISTINCT FROM current_setting('dalvono.lot_supprime', true)
    RETURNING l."ProduitId" INTO v_produit;

    UPDATE "Produits" p
       SET "QteStock" = (SELECT COALESCE(SUM(t."Qte"), 0)
                           FROM "StockTransactions" t
                           JOIN "LigneEntrees" l ON l."Id" = t."LigneEntreeId"
                          WHERE l."ProduitId" = v_produit)
     WHERE p."Id" = v_produit;
END $$;

-- An entry line brings its quantity into its depot; a change of quantity writes the difference;
-- deleting an unsold line (or its entry) removes its movements and recomputes its product's stock.
CREATE OR REPLACE FUNCTION fn_ligne_entree_mouvement() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_type integer;
BEGIN
    IF TG_OP = 'DELETE' THEN
        PERFORM set_config('dalvono.lot_supprime', OLD."Id"::text, true);
        DELETE FROM "StockTransactions" WHERE "LigneEntreeId" = OLD."Id";
        PERFORM set_config('dalvono.lot_supprime', '', true);
        PERFORM fn_recalculer_stock_produit(OLD."ProduitId");
        RETURN OLD;
    END IF;
    IF TG_OP = 'INSERT' THEN
        SELECT CASE e."EntreeType"
                   WHEN 'EntreesEchangeRecuSet'   THEN 7   -- ENTREE_ECHANGE
                   WHEN 'EntreesAchatClientSet'   THEN 10  -- ENTREE_CLIENT
                   WHEN 'EntreeRegularisationSet' THEN 11  -- REGULARISATION
                   ELSE 0                                  -- AJOUT_ACHAT_FOURNISSEUR (an inventory entry too: a reception)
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

DROP TRIGGER IF EXISTS "trg_LigneEntrees_MouvementStock_Suppression" ON "LigneEntrees";
CREATE TRIGGER "trg_LigneEntrees_MouvementStock_Suppression"
BEFORE DELETE ON "LigneEntrees"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_entree_mouvement();

-- The reception of a lot of an inventory entry, written as an inventory adjustment: its first movement.
UPDATE "StockTransactions" t SET "StockTransactionType" = 0 /* AJOUT_ACHAT_FOURNISSEUR */
  FROM "LigneEntrees" l JOIN "EntreeSet" e ON e."Id" = l."EntreeId"
 WHERE t."LigneEntreeId" = l."Id" AND e."EntreeType" = 'EntreeInventaireSet' AND t."StockTransactionType" = 12
   AND t."Id" = (SELECT min(x."Id") FROM "StockTransactions" x WHERE x."LigneEntreeId" = l."Id");

-- The sale history (SortieEvenements): a counter client stays null.
CREATE OR REPLACE FUNCTION fn_sorties_zevenements() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_tx bigint := txid_current();
    v_emp integer;
    v_nature text;
    v_id integer;
BEGIN
    IF TG_OP = 'DELETE' THEN
        v_emp := COALESCE(OLD."LastModifiedBy", OLD."EmployeSetId");
        INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                        "Detail", "Produit", "Lot", "EmployeId", "Transaction")
        VALUES (OLD."Id", localtimestamp, v_emp IS NOT NULL, OLD."Discriminator", 'Suppression',
                COALESCE(OLD."NumeroFacture", ''), OLD."TotalNet"::text, '', '', '', '', v_emp, v_tx);
        RETURN NULL;
    END IF;

    v_id := NEW."Id";
    v_nature := NEW."Discriminator";
    IF TG_OP = 'INSERT' THEN
        v_emp := COALESCE(NEW."CreatedBy", NEW."EmployeSetId");
        INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                        "Detail", "Produit", "Lot", "EmployeId", "AutreSortieId", "Transaction")
        VALUES (v_id, localtimestamp, v_emp IS NOT NULL, v_nature, 'Creation',
                CASE WHEN COALESCE(NEW."IsInstance", false) THEN 'Instance' ELSE '' END,
                COALESCE(NEW."NumeroFacture", ''), NEW."TotalNet"::text,
                concat_ws(',', CASE WHEN NEW."IsDepannage" THEN 'Depannage' END,
                               CASE WHEN NEW."IsManqueCachetHopital" THEN 'CachetHopital' END,
                               CASE WHEN NEW."IsManqueCachetMedecin" THEN 'CachetMedecin' END,
                               CASE WHEN NEW."HasRature" THEN 'Rature' END,
                               CASE WHEN NEW."IsControleMedical" THEN 'ControleMedical' END),
                '', '', v_emp, NEW."ReliquatDeSortieId", v_tx);
        -- The instance a remainder comes from tells of it too.
        IF NEW."ReliquatDeSortieId" IS NOT NULL THEN
            INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                            "Detail", "Produit", "Lot", "EmployeId", "AutreSortieId", "Transaction")
            VALUES (NEW."ReliquatDeSortieId", localtimestamp, v_emp IS NOT NULL, v_nature, 'Reliquat', '', '',
                    NEW."TotalNet"::text, '', '', '', v_emp, v_id, v_tx);
        END IF;
        RETURN NULL;
    END IF;

    v_emp := COALESCE(NEW."LastModifiedBy", NEW."CreatedBy", NEW."EmployeSetId");
    INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                    "Detail", "Produit", "Lot", "EmployeId", "Transaction")
    SELECT v_id, localtimestamp, v_emp IS NOT NULL, v_nature, e.type, e.champ,
           CASE e.type WHEN 'Client' THEN e.avant ELSE COALESCE(e.avant, '') END,
           CASE e.type WHEN 'Client' THEN e.apres ELSE COALESCE(e.apres, '') END,
           '', '', '', v_emp, v_tx
      FROM (VALUES
            -- The invoice number: settled, back to waiting, or simply changed.
            (CASE WHEN COALESCE(NEW."IsInstanceReglee", false) AND NOT COALESCE(OLD."IsInstanceReglee", false) THEN 'Reglee'
                  WHEN COALESCE(NEW."IsInstance", false) AND NOT COALESCE(OLD."IsInstance", false) THEN 'Instance'
                  WHEN NEW."NumeroFacture" IS DISTINCT FROM OLD."NumeroFacture" THEN 'Facture' END,
             '', OLD."NumeroFacture", NEW."NumeroFacture"),
            (CASE WHEN NEW."MotifsInstance" IS DISTINCT FROM OLD."MotifsInstance" THEN 'Motifs' END,
             '', OLD."MotifsInstance", NEW."MotifsInstance"),
            (CASE WHEN NEW."IsDepannage" IS DISTINCT FROM OLD."IsDepannage" THEN 'Motif' END,
             'Depannage', COALESCE(OLD."IsDepannage", false)::text, COALESCE(NEW."IsDepannage", false)::text),
            (CASE WHEN NEW."IsManqueCachetHopital" IS DISTINCT FROM OLD."IsManqueCachetHopital" THEN 'Motif' END,
             'CachetHopital', COALESCE(OLD."IsManqueCachetHopital", false)::text, COALESCE(NEW."IsManqueCachetHopital", false)::text),
            (CASE WHEN NEW."IsManqueCachetMedecin" IS DISTINCT FROM OLD."IsManqueCachetMedecin" THEN 'Motif' END,
             'CachetMedecin', COALESCE(OLD."IsManqueCachetMedecin", false)::text, COALESCE(NEW."IsManqueCachetMedecin", false)::text),
            (CASE WHEN NEW."HasRature" IS DISTINCT FROM OLD."HasRature" THEN 'Motif' END,
             'Rature', COALESCE(OLD."HasRature", false)::text, COALESCE(NEW."HasRature", false)::text),
            (CASE WHEN NEW."IsControleMedical" IS DISTINCT FROM OLD."IsControleMedical" THEN 'Motif' END,
             'ControleMedical', COALESCE(OLD."IsControleMedical", false)::text, COALESCE(NEW."IsControleMedical", false)::text),
            (CASE WHEN NEW."ClientSetId" IS DISTINCT FROM OLD."ClientSetId" THEN 'Client' END, '',
             (SELECT btrim(concat_ws(' ', c."Nom", c."Prenom")) FROM "Clients" c WHERE c."Id" = OLD."ClientSetId"),
             (SELECT btrim(concat_ws(' ', c."Nom", c."Prenom")) FROM "Clients" c WHERE c."Id" = NEW."ClientSetId")),
            (CASE WHEN NEW."TotalNet" IS DISTINCT FROM OLD."TotalNet" THEN 'Montant' END,
             '', OLD."TotalNet"::text, NEW."TotalNet"::text),
            (CASE WHEN NEW."Versement" IS DISTINCT FROM OLD."Versement" THEN 'Versement' END,
             '', OLD."Versement"::text, NEW."Versement"::text),
            (CASE WHEN NEW."MontantTPE" IS DISTINCT FROM OLD."MontantTPE" THEN 'Versement' END,
             'TPE', OLD."MontantTPE"::text, NEW."MontantTPE"::text),
            (CASE WHEN COALESCE(NEW."IsRejected", false) AND (NOT COALESCE(OLD."IsRejected", false)
                                                             OR NEW."MotifRejet" IS DISTINCT FROM OLD."MotifRejet") THEN 'Rejet'
                  WHEN NOT COALESCE(NEW."IsRejected", false) AND COALESCE(OLD."IsRejected", false) THEN 'Rejet' END,
             CASE WHEN COALESCE(NEW."IsRejected", false) THEN '' ELSE 'Leve' END, OLD."MotifRejet", NEW."MotifRejet"),
            (CASE WHEN COALESCE(NEW."IsRejectionFixed", false) AND NOT COALESCE(OLD."IsRejectionFixed", false) THEN 'RejetCorrige' END,
             '', '', ''),
            (CASE WHEN NEW."DatePrevueSignature" IS DISTINCT FROM OLD."DatePrevueSignature" THEN 'DatePrevue' END,
             '', to_char(OLD."DatePrevueSignature", 'YYYY-MM-DD"T"HH24:MI:SS'), to_char(NEW."DatePrevueSignature", 'YYYY-MM-DD"T"HH24:MI:SS')),
            (CASE WHEN NEW."Date" IS DISTINCT FROM OLD."Date" THEN 'Date' END,
             '', to_char(OLD."Date", 'YYYY-MM-DD"T"HH24:MI:SS'), to_char(NEW."Date", 'YYYY-MM-DD"T"HH24:MI:SS')),
            (CASE WHEN COALESCE(NEW."IsAnnuleOrdonnancier", false) AND NOT COALESCE(OLD."IsAnnuleOrdonnancier", false) THEN 'Annulation' END,
             '', '', NEW."MotifAnnulation"),
            (CASE WHEN NEW."Observation" IS DISTINCT FROM OLD."Observation" THEN 'Observation' END,
             '', OLD."Observation", NEW."Observation")
           ) AS e(type, champ, avant, apres)
     WHERE e.type IS NOT NULL;
    RETURN NULL;
END $$;
""";

        /// <summary>
        /// fn_sortie_operations handles only free and CHIFA sales and ignores updates that leave
        /// its seven watched columns alone. When money, session, instance state or whether there is
        /// a client changes, or the client changes outside a merge (dalvono.fusion on), the sale's
        /// cancelled receipts and credits are deleted, so the steps below find no live row and
        /// insert fresh ones. A receipt equals Versement for a free sale with a session. A credit
        /// equals TotalNet with a client and a session, except for an unsettled CHIFA instance.
        /// Zero, or a null TotalNet, deletes the uncancelled row.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // fn_ligne_entree_mouvement writes a lot's movement on insert, typed from its entry
            // kind, with an inventory entry counting as a reception. A quantity change writes the
            // signed difference, e.g. 10 to 7 writes -3. fn_recalculer_stock_lot rebuilds the
            // depot's Stock row, the lot's QteStock and its product's QteStock from the movements.
            // It skips the lot named in dalvono.lot_supprime: the LigneEntrees update matches
            // nothing, v_produit stays null and no product is touched. The closing UPDATE turns
            // each inventory lot's lowest-id type-12 movement into type 0, and Down does not
            // change it back.
            migrationBuilder.Sql(SqlUp);
        }

        /// <summary>The rules as the earlier migrations wrote them (their scripts replace what they create).</summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Up's trigger runs fn_ligne_entree_mouvement before each LigneEntrees delete. The
            // function names the lot in dalvono.lot_supprime for the current transaction, deletes
            // the lot's movements, then clears the setting so that later statements of the same
            // transaction recompute that id normally. It recomputes the product once through
            // fn_recalculer_stock_produit. Returning OLD lets the delete proceed, where NULL would
            // skip it. Down drops the trigger before running the other scripts.
            migrationBuilder.Sql("""DROP TRIGGER IF EXISTS "trg_LigneEntrees_MouvementStock_Suppression" ON "LigneEntrees";""");
            // Re-runs the SqlUp script of TriggersStockSoldesCaisse. Whatever it defines with
            // CREATE OR REPLACE takes the place of Up's definition of the same name.
            migrationBuilder.Sql(TriggersStockSoldesCaisse.SqlUp);
            // Runs the ReglesBaseVentesEntreesCaisse script next, so its definitions win wherever
            // both scripts define the same function.
            migrationBuilder.Sql(ReglesBaseVentesEntreesCaisse.SqlUp);
            // Takes SqlUp from the history function's header to its end, so only
            // fn_sorties_zevenements is redefined here. The header must stay in SqlUp, because
            // IndexOf returning -1 would make the range throw. The function logs a delete as one
            // Suppression row and an insert as Creation, plus a Reliquat row on the parent
            // instance. It logs an update as one row per changed field, all tagged with
            // txid_current. The invoice field yields only one of Reglee, Instance or Facture,
            // checked in that order.
            var historique = SqlUp[SqlUp.IndexOf("CREATE OR REPLACE FUNCTION fn_sorties_zevenements", StringComparison.Ordinal)..];
            // With ClientNul swapped for the single COALESCE line, a Client event logs '' instead
            // of null for a counter sale. Example: moving a sale from a client to the counter logs
            // Avant as the client's name and Apres as '', whereas Up's text keeps Apres null. On
            // insert, Detail lists only the true flags, e.g. Depannage and Rature give
            // Depannage,Rature, because concat_ws skips nulls.
            migrationBuilder.Sql(historique.Replace(ClientNul, "           COALESCE(e.avant, ''), COALESCE(e.apres, ''),"));
        }
    }
}
