using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// The database's own rules that the code names or reads and no other migration creates:
    /// - a sale's cash operations (trg_sorties_to_ops_ins / _upd): the cash receipt (type 0, the
    ///   sale's Versement and card share, on the sale's session) and the credit given to the
    ///   client (type 1, the sale's TotalNet, on the client's account); a CHIFA sale gets only its
    ///   credit, its payment being booked by the CHIFA screen, and an instance still waiting gets
    ///   none (InstancesChifaHorsCreditClient); a client's card and family balances follow its
    ///   balance (SoldeCarte, SoldeFamille);
    /// - refusals raised with the constraint codes RefusServeur knows: vente_bloquee (the rule of
    ///   RegleBlocageVente.Refus against "BlocagesVente"), entree_cloturee (a closed entry and its
    ///   lots, except under dalvono.fusion and the stock figures the triggers keep),
    ///   facture_en_double (with dalvono_facture_en_double, which FactureEnDouble.RefusAsync calls),
    ///   and SQLSTATE 23001 for a cash operation that would move a closed session's figures
    ///   (SessionCloseeGuard), except under dalvono.caisse_sync;
    /// - stock: a supplier credit-note line takes its quantity out of its lot (AVOIR_FOURNISSEUR),
    ///   the sale lines keep LigneEntrees.QteSortie, a lot moved to another product moves its stock;
    /// - the recompute queues that the analytics worker drains: sales (AnalyticsRecomputeQueue),
    ///   purchases and credit notes (AchatsRecomputeQueue), products whose stock moved
    ///   (StatsRecomputeQueue).
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261210000000_ReglesBaseVentesEntreesCaisse")]
    public partial class ReglesBaseVentesEntreesCaisse : Migration
    {
        public const string SqlUp = """
-- A sale's cash operations. The trigger owns the operations of the sale that no one cancels
-- (OperationAnnuleeId null) with the sale's own motive: the receipt (type 0) and the credit
-- given to the client (type 1); each is rewritten in place, so a cancellation keeps its target.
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

DROP TRIGGER IF EXISTS trg_sorties_to_ops_ins ON "Sorties";
CREATE TRIGGER trg_sorties_to_ops_ins
AFTER INSERT ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_sortie_operations();
DROP TRIGGER IF EXISTS trg_sorties_to_ops_upd ON "Sorties";
CREATE TRIGGER trg_sorties_to_ops_upd
AFTER UPDATE ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_sortie_operations();

-- A cash operation on a closed session: refused when it would move the session's figures
-- (everything but a credit on a client's account), unless the caller syncs the till
-- (dalvono.caisse_sync, as ReparerTheoriqueSessionsCloses).
CREATE OR REPLACE FUNCTION fn_operation_caisse_session_close() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF COALESCE(current_setting('dalvono.caisse_sync', true), '') = 'on' THEN
        RETURN COALESCE(NEW, OLD);
    END IF;
    IF TG_OP IN ('UPDATE', 'DELETE') AND NOT (OLD."TypeOperationCaisse" = 1 AND OLD."ClientSetId" IS NOT NULL)
       AND EXISTS (SELECT 1 FROM "SessionSet" s WHERE s."Id" = OLD."SessionSetId" AND s."DateCloture" IS NOT NULL)
       AND (TG_OP = 'DELETE' OR (OLD."Montant", OLD."MontantTPE", OLD."TypeOperationCaisse", OLD."SessionSetId", OLD."ClientSetId")
                                IS DISTINCT FROM (NEW."Montant", NEW."MontantTPE", NEW."TypeOperationCaisse", NEW."SessionSetId", NEW."ClientSetId")) THEN
        RAISE EXCEPTION 'La session de caisse n° % est clôturée : l''opération ne peut plus y être modifiée.', OLD."SessionSetId"
              USING ERRCODE = '23001';
    END IF;
    IF TG_OP IN ('INSERT', 'UPDATE') AND NOT (NEW."TypeOperationCaisse" = 1 AND NEW."ClientSetId" IS NOT NULL)
       AND (TG_OP = 'INSERT' OR (OLD."Montant", OLD."MontantTPE", OLD."TypeOperationCaisse", OLD."SessionSetId", OLD."ClientSetId")
                                IS DISTINCT FROM (NEW."Montant", NEW."MontantTPE", NEW."TypeOperationCaisse", NEW."SessionSetId", NEW."ClientSetId"))
       AND EXISTS (SELECT 1 FROM "SessionSet" s WHERE s."Id" = NEW."SessionSetId" AND s."DateCloture" IS NOT NULL) THEN
        RAISE EXCEPTION 'La session de caisse n° % est clôturée : l''enregistrement ne peut pas y être rattaché.', NEW."SessionSetId"
              USING ERRCODE = '23001';
    END IF;
    RETURN COALESCE(NEW, OLD);
END $$;

DROP TRIGGER IF EXISTS "trg_OperationCaisseSet_SessionCloturee" ON "OperationCaisseSet";
CREATE TRIGGER "trg_OperationCaisseSet_SessionCloturee"
BEFORE INSERT OR UPDATE OR DELETE ON "OperationCaisseSet"
FOR EACH ROW EXECUTE FUNCTION fn_operation_caisse_session_close();

-- A client's card balance (SoldeCarte: the balances of every beneficiary of the card, i.e.
-- sharing its NSS, as the CHIFA screen sums them; its own balance without an NSS) and family
-- balance (SoldeFamille: the balances of the family its relations join, as
-- ClientRelationsRepository walks them), shown by the clients' credit journal.
CREATE OR REPLACE FUNCTION fn_recalculer_soldes_groupes(p_client integer, p_nss text) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF NULLIF(btrim(p_nss), '') IS NOT NULL THEN
        UPDATE "Clients" c SET "SoldeCarte" = t.total
          FROM (SELECT COALESCE(SUM(x."Solde"), 0) AS total FROM "Clients" x WHERE btrim(x."NSS") = btrim(p_nss)) t
         WHERE btrim(c."NSS") = btrim(p_nss) AND c."SoldeCarte" <> t.total;
    END IF;
    IF p_client IS NULL THEN RETURN; END IF;
    UPDATE "Clients" c SET "SoldeCarte" = c."Solde"
     WHERE c."Id" = p_client AND NULLIF(btrim(c."NSS"), '') IS NULL AND c."SoldeCarte" <> c."Solde";
    WITH RECURSIVE reach(node) AS (
            SELECT p_client
        UNION
            SELECT CASE WHEN r."ClientSetId" = p.node THEN r."ClientLieSetId" ELSE r."ClientSetId" END
              FROM reach p
              JOIN "ClientRelations" r ON r."ClientSetId" = p.node OR r."ClientLieSetId" = p.node
    )
    UPDATE "Clients" c SET "SoldeFamille" = t.total
      FROM (SELECT COALESCE(SUM(x."Solde"), 0) AS total FROM "Clients" x WHERE x."Id" IN (SELECT node FROM reach)) t
     WHERE c."Id" IN (SELECT node FROM reach) AND c."SoldeFamille" <> t.total;
END $$;

CREATE OR REPLACE FUNCTION fn_client_soldes_groupes() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_TABLE_NAME = 'ClientRelations' THEN
        IF TG_OP IN ('UPDATE', 'DELETE') THEN
            PERFORM fn_recalculer_soldes_groupes(OLD."ClientSetId", NULL);
            PERFORM fn_recalculer_soldes_groupes(OLD."ClientLieSetId", NULL);
        END IF;
        IF TG_OP IN ('INSERT', 'UPDATE') THEN
            PERFORM fn_recalculer_soldes_groupes(NEW."ClientSetId", NULL);
        END IF;
        RETURN NULL;
    END IF;
    IF TG_OP = 'UPDATE' AND OLD."NSS" IS DISTINCT FROM NEW."NSS" THEN
        PERFORM fn_recalculer_soldes_groupes(NULL, OLD."NSS");
    END IF;
    PERFORM fn_recalculer_soldes_groupes(NEW."Id", NEW."NSS");
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_Clients_SoldesCarteFamille" ON "Clients";
CREATE TRIGGER "trg_Clients_SoldesCarteFamille"
AFTER INSERT OR UPDATE OF "Solde", "NSS" ON "Clients"
FOR EACH ROW EXECUTE FUNCTION fn_client_soldes_groupes();
DROP TRIGGER IF EXISTS "trg_ClientRelations_SoldeFamille" ON "ClientRelations";
CREATE TRIGGER "trg_ClientRelations_SoldeFamille"
AFTER INSERT OR UPDATE OR DELETE ON "ClientRelations"
FOR EACH ROW EXECUTE FUNCTION fn_client_soldes_groupes();

-- vente_bloquee: the rule of RegleBlocageVente.Refus, on the quantity a sale line takes out.
CREATE OR REPLACE FUNCTION fn_vente_bloquee() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_sortie numeric;
    v_lot record;
    v_blocage record;
    v_stock numeric;
    v_apres numeric;
    v_msg text;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM "BlocagesVente") THEN RETURN NEW; END IF;
    IF TG_OP = 'UPDATE' AND NEW."LigneEntreesId" = OLD."LigneEntreesId" THEN
        v_sortie := NEW."Qte" - OLD."Qte";
    ELSE
        v_sortie := NEW."Qte";
    END IF;
    IF v_sortie <= 0 THEN RETURN NEW; END IF;
    IF NOT EXISTS (SELECT 1 FROM "Sorties" s WHERE s."Id" = NEW."SortieId"
                      AND s."Discriminator" IN ('SortieVenteLibreSet', 'SortieVenteChifaSet')) THEN
        RETURN NEW;
    END IF;

    SELECT l."ProduitId", l."CodeBarre", COALESCE(p."NomCommercial", '') AS nom, COALESCE(p."QteStock", 0) AS stock_produit
      INTO v_lot
      FROM "LigneEntrees" l LEFT JOIN "Produits" p ON p."Id" = l."ProduitId"
     WHERE l."Id" = NEW."LigneEntreesId";
    IF NOT FOUND THEN RETURN NEW; END IF;

    SELECT b."Seuil" INTO v_blocage FROM "BlocagesVente" b WHERE b."LigneEntreeId" = NEW."LigneEntreesId" ORDER BY b."Id" LIMIT 1;
    IF FOUND THEN
        SELECT COALESCE(SUM(s."Qte"), 0) INTO v_stock FROM "Stock" s WHERE s."LigneEntreeSetId" = NEW."LigneEntreesId";
        v_apres := v_stock - v_sortie;
        IF v_blocage."Seuil" IS NULL THEN
            v_msg := format('Vente bloquée par l''administrateur : le lot %s de « %s » ne peut plus sortir du stock.',
                            COALESCE(NULLIF(btrim(v_lot."CodeBarre"), ''), '(sans code)'), v_lot.nom);
        ELSIF v_apres < v_blocage."Seuil" - 0.000001 THEN
            v_msg := format('Vente bloquée par l''administrateur : le lot %s de « %s » doit garder au moins %s en stock (il en resterait %s).',
                            COALESCE(NULLIF(btrim(v_lot."CodeBarre"), ''), '(sans code)'), v_lot.nom,
                            replace(trim_scale(round(v_blocage."Seuil", 3))::text, '.', ','),
                            replace(trim_scale(round(GREATEST(v_apres, 0), 3))::text, '.', ','));
        END IF;
    END IF;

    IF v_msg IS NULL THEN
        SELECT b."Seuil" INTO v_blocage FROM "BlocagesVente" b WHERE b."ProduitId" = v_lot."ProduitId" ORDER BY b."Id" LIMIT 1;
        IF FOUND THEN
            v_apres := v_lot.stock_produit - v_sortie;
            IF v_blocage."Seuil" IS NULL THEN
                v_msg := format('Vente bloquée par l''administrateur : « %s » ne peut plus sortir du stock.', v_lot.nom);
            ELSIF v_apres < v_blocage."Seuil" - 0.000001 THEN
                v_msg := format('Vente bloquée par l''administrateur : « %s » doit garder au moins %s en stock (il en resterait %s).',
                                v_lot.nom,
                                replace(trim_scale(round(v_blocage."Seuil", 3))::text, '.', ','),
                                replace(trim_scale(round(GREATEST(v_apres, 0), 3))::text, '.', ','));
            END IF;
        END IF;
    END IF;

    IF v_msg IS NOT NULL THEN
        RAISE EXCEPTION '%', v_msg USING ERRCODE = 'check_violation', CONSTRAINT = 'vente_bloquee';
    END IF;
    RETURN NEW;
END $$;

DROP TRIGGER IF EXISTS "trg_LigneSorties_VenteBloquee" ON "LigneSorties";
CREATE TRIGGER "trg_LigneSorties_VenteBloquee"
BEFORE INSERT OR UPDATE OF "Qte", "LigneEntreesId" ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_vente_bloquee();

-- entree_cloturee: a closed entry and its lots are read, not changed, until it is reopened.
-- Let through: closing / reopening itself, a product merge (dalvono.fusion), and the figures the
-- stock triggers keep on a lot (QteStock, QteSortie).
CREATE OR REPLACE FUNCTION fn_entree_cloturee_message(p_entree integer, p_lot boolean) RETURNS text
LANGUAGE sql STABLE AS $$
SELECT CASE WHEN p_lot
            THEN 'Ce lot appartient à l''entrée n° ' || COALESCE(NULLIF(btrim(e."Numero"), ''), e."Id"::text)
                 || ', clôturée par l''administrateur : il ne peut plus être modifié. L''administrateur doit d''abord réouvrir l''entrée.'
            ELSE 'L''entrée n° ' || COALESCE(NULLIF(btrim(e."Numero"), ''), e."Id"::text)
                 || ' a été clôturée par l''administrateur le ' || to_char(e."DateCloture", 'DD/MM/YYYY "à" HH24:MI')
                 || ' : elle se consulte, mais ne se modifie plus et ne se supprime plus. L''administrateur doit d''abord la réouvrir.'
       END
  FROM "EntreeSet" e WHERE e."Id" = p_entree AND e."DateCloture" IS NOT NULL
$$;

CREATE OR REPLACE FUNCTION fn_entree_cloturee() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_msg text;
BEGIN
    IF COALESCE(current_setting('dalvono.fusion', true), '') = 'on' THEN
        RETURN COALESCE(NEW, OLD);
    END IF;
    IF TG_TABLE_NAME = 'EntreeSet' THEN
        IF OLD."DateCloture" IS NULL THEN RETURN COALESCE(NEW, OLD); END IF;
        IF TG_OP = 'UPDATE' AND (to_jsonb(NEW) - 'DateCloture') = (to_jsonb(OLD) - 'DateCloture') THEN
            RETURN NEW;
        END IF;
        v_msg := fn_entree_cloturee_message(OLD."Id", false);
    ELSIF TG_OP = 'INSERT' THEN
        v_msg := fn_entree_cloturee_message(NEW."EntreeId", false);
    ELSE
        IF TG_OP = 'UPDATE' AND (to_jsonb(NEW) - 'QteStock' - 'QteSortie') = (to_jsonb(OLD) - 'QteStock' - 'QteSortie') THEN
            RETURN NEW;
        END IF;
        v_msg := fn_entree_cloturee_message(OLD."EntreeId", true);
        IF v_msg IS NULL AND TG_OP = 'UPDATE' THEN
            v_msg := fn_entree_cloturee_message(NEW."EntreeId", true);
        END IF;
    END IF;
    IF v_msg IS NOT NULL THEN
        RAISE EXCEPTION '%', v_msg USING ERRCODE = 'check_violation', CONSTRAINT = 'entree_cloturee';
    END IF;
    RETURN COALESCE(NEW, OLD);
END $$;

DROP TRIGGER IF EXISTS "trg_EntreeSet_EntreeCloturee" ON "EntreeSet";
CREATE TRIGGER "trg_EntreeSet_EntreeCloturee"
BEFORE UPDATE OR DELETE ON "EntreeSet"
FOR EACH ROW EXECUTE FUNCTION fn_entree_cloturee();
DROP TRIGGER IF EXISTS "trg_LigneEntrees_EntreeCloturee" ON "LigneEntrees";
CREATE TRIGGER "trg_LigneEntrees_EntreeCloturee"
BEFORE INSERT OR UPDATE OR DELETE ON "LigneEntrees"
FOR EACH ROW EXECUTE FUNCTION fn_entree_cloturee();

-- facture_en_double: the refusal message when another entry of the same supplier carries that
-- invoice number (the entry p_id left out, 0 for a new one; financial discounts never count).
CREATE OR REPLACE FUNCTION dalvono_facture_en_double(fournisseur uuid, numero text, id integer) RETURNS text
LANGUAGE sql STABLE AS $$
SELECT 'La facture n° ' || btrim(numero) || ' de « ' || COALESCE(NULLIF(btrim(f."Nom"), ''), 'ce fournisseur')
       || ' » est déjà enregistrée (entrée n° ' || e."Id" || ' du ' || to_char(e."DateEntree", 'DD/MM/YYYY') || ').'
  FROM "EntreeSet" e
  LEFT JOIN "Fournisseurs" f ON f."Id" = e."FournisseurId"
 WHERE NULLIF(btrim(numero), '') IS NOT NULL
   AND e."EntreeType" = 'EntreeFournisseurSet'
   AND e."FournisseurId" = fournisseur
   AND NOT COALESCE(e."IsRemiseFinanciere", false)
   AND e."Id" <> COALESCE(id, 0)
   AND upper(btrim(e."Numero")) = upper(btrim(numero))
 ORDER BY e."Id"
 LIMIT 1
$$;

CREATE OR REPLACE FUNCTION fn_facture_en_double() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_msg text;
BEGIN
    IF NEW."EntreeType" = 'EntreeFournisseurSet' AND NOT COALESCE(NEW."IsRemiseFinanciere", false) THEN
        v_msg := dalvono_facture_en_double(NEW."FournisseurId", NEW."Numero", NEW."Id");
        IF v_msg IS NOT NULL THEN
            RAISE EXCEPTION '%', v_msg USING ERRCODE = 'unique_violation', CONSTRAINT = 'facture_en_double';
        END IF;
    END IF;
    RETURN NEW;
END $$;

DROP TRIGGER IF EXISTS "trg_EntreeSet_FactureEnDouble" ON "EntreeSet";
CREATE TRIGGER "trg_EntreeSet_FactureEnDouble"
BEFORE INSERT OR UPDATE OF "Numero", "FournisseurId", "EntreeType", "IsRemiseFinanciere" ON "EntreeSet"
FOR EACH ROW EXECUTE FUNCTION fn_facture_en_double();

-- A supplier credit-note line sends its quantity back: one AVOIR_FOURNISSEUR movement out of
-- its lot's depot, the difference on a change of quantity, the movements removed with the line.
CREATE OR REPLACE FUNCTION fn_ligne_avoir_mouvement() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_depot integer;
BEGIN
    IF TG_OP = 'DELETE' THEN
        DELETE FROM "StockTransactions" WHERE "LigneAvoirId" = OLD."Id";
        RETURN OLD;
    END IF;
    SELECT l."DepotSetId" INTO v_depot FROM "LigneEntrees" l WHERE l."Id" = NEW."LigneEntreeSetId";
    IF TG_OP = 'INSERT' THEN
        INSERT INTO "StockTransactions" ("DepotSetId", "Qte", "LastModified", "StockTransactionType", "LigneEntreeId", "LigneAvoirId")
        VALUES (v_depot, -NEW."Qte", now(), 2 /* AVOIR_FOURNISSEUR */, NEW."LigneEntreeSetId", NEW."Id");
    ELSIF NEW."Qte" <> OLD."Qte" THEN
        INSERT INTO "StockTransactions" ("DepotSetId", "Qte", "LastModified", "StockTransactionType", "LigneEntreeId", "LigneAvoirId")
        VALUES (v_depot, OLD."Qte" - NEW."Qte", now(), 2 /* AVOIR_FOURNISSEUR */, NEW."LigneEntreeSetId", NEW."Id");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_LigneAvoirSet_MouvementStock" ON "LigneAvoirSet";
CREATE TRIGGER "trg_LigneAvoirSet_MouvementStock"
AFTER INSERT OR UPDATE OF "Qte" ON "LigneAvoirSet"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_avoir_mouvement();
DROP TRIGGER IF EXISTS "trg_LigneAvoirSet_MouvementStock_Suppression" ON "LigneAvoirSet";
CREATE TRIGGER "trg_LigneAvoirSet_MouvementStock_Suppression"
BEFORE DELETE ON "LigneAvoirSet"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_avoir_mouvement();

-- A lot's QteSortie: what its exit lines took out.
CREATE OR REPLACE FUNCTION fn_recalculer_qte_sortie(p_lot integer) RETURNS void
LANGUAGE sql AS $$
UPDATE "LigneEntrees" l
   SET "QteSortie" = (SELECT COALESCE(SUM(s."Qte"), 0) FROM "LigneSorties" s WHERE s."LigneEntreesId" = p_lot)
 WHERE l."Id" = p_lot
$$;

CREATE OR REPLACE FUNCTION fn_ligne_sortie_qte_sortie() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_qte_sortie(OLD."LigneEntreesId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."LigneEntreesId" <> OLD."LigneEntreesId") THEN
        PERFORM fn_recalculer_qte_sortie(NEW."LigneEntreesId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_LigneSorties_QteSortie" ON "LigneSorties";
CREATE TRIGGER "trg_LigneSorties_QteSortie"
AFTER INSERT OR UPDATE OF "Qte", "LigneEntreesId" OR DELETE ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_sortie_qte_sortie();

-- A lot moved to another product (a merge) takes its stock along: both products recomputed.
CREATE OR REPLACE FUNCTION fn_recalculer_stock_produit(p_produit uuid) RETURNS void
LANGUAGE sql AS $$
UPDATE "Produits" p
   SET "QteStock" = (SELECT COALESCE(SUM(t."Qte"), 0)
                       FROM "StockTransactions" t
                       JOIN "LigneEntrees" l ON l."Id" = t."LigneEntreeId"
                      WHERE l."ProduitId" = p_produit)
 WHERE p."Id" = p_produit
$$;

CREATE OR REPLACE FUNCTION fn_ligne_entree_produit() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF NEW."ProduitId" IS DISTINCT FROM OLD."ProduitId" THEN
        PERFORM fn_recalculer_stock_produit(OLD."ProduitId");
        PERFORM fn_recalculer_stock_produit(NEW."ProduitId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_LigneEntrees_ProduitStock" ON "LigneEntrees";
CREATE TRIGGER "trg_LigneEntrees_ProduitStock"
AFTER UPDATE OF "ProduitId" ON "LigneEntrees"
FOR EACH ROW EXECUTE FUNCTION fn_ligne_entree_produit();

-- The recompute queues: a sale and its lines queue the sale, a purchase or credit note and its
-- lines queue the entry, a stock movement queues the lot's product.
CREATE OR REPLACE FUNCTION fn_file_ventes() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_TABLE_NAME = 'Sorties' THEN
        IF COALESCE(NEW."Discriminator", OLD."Discriminator") IN ('SortieVenteLibreSet', 'SortieVenteChifaSet') THEN
            INSERT INTO "AnalyticsRecomputeQueue" ("SortieId", "EnqueuedAt") VALUES (COALESCE(NEW."Id", OLD."Id"), now());
        END IF;
        RETURN NULL;
    END IF;
    INSERT INTO "AnalyticsRecomputeQueue" ("SortieId", "EnqueuedAt")
    SELECT s."Id", now() FROM "Sorties" s
     WHERE s."Id" IN (NEW."SortieId", OLD."SortieId")
       AND s."Discriminator" IN ('SortieVenteLibreSet', 'SortieVenteChifaSet');
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_Sorties_FileAnalytique" ON "Sorties";
CREATE TRIGGER "trg_Sorties_FileAnalytique"
AFTER INSERT OR UPDATE OR DELETE ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_file_ventes();
DROP TRIGGER IF EXISTS "trg_LigneSorties_FileAnalytique" ON "LigneSorties";
CREATE TRIGGER "trg_LigneSorties_FileAnalytique"
AFTER INSERT OR UPDATE OR DELETE ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_file_ventes();

CREATE OR REPLACE FUNCTION fn_file_achats() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_entrees integer[];
BEGIN
    IF TG_TABLE_NAME = 'EntreeSet' THEN
        IF COALESCE(NEW."EntreeType", OLD."EntreeType") NOT IN ('EntreeFournisseurSet', 'EntreeAvoirSet') THEN
            RETURN NULL;
        END IF;
        INSERT INTO "AchatsRecomputeQueue" ("EntreeId", "EnqueuedAt") VALUES (COALESCE(NEW."Id", OLD."Id"), now());
        RETURN NULL;
    ELSIF TG_TABLE_NAME = 'LigneAvoirSet' THEN
        v_entrees := ARRAY[NEW."EntreeAvoirSetId", OLD."EntreeAvoirSetId"];
    ELSE
        -- The figures the stock triggers keep on a lot are no purchase change.
        IF TG_OP = 'UPDATE' AND (to_jsonb(NEW) - 'QteStock' - 'QteSortie') = (to_jsonb(OLD) - 'QteStock' - 'QteSortie') THEN
            RETURN NULL;
        END IF;
        v_entrees := ARRAY[NEW."EntreeId", OLD."EntreeId"];
    END IF;
    INSERT INTO "AchatsRecomputeQueue" ("EntreeId", "EnqueuedAt")
    SELECT DISTINCT e.id, now() FROM unnest(v_entrees) AS e(id)
     WHERE EXISTS (SELECT 1 FROM "EntreeSet" x WHERE x."Id" = e.id
                      AND x."EntreeType" IN ('EntreeFournisseurSet', 'EntreeAvoirSet'));
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_EntreeSet_FileAchats" ON "EntreeSet";
CREATE TRIGGER "trg_EntreeSet_FileAchats"
AFTER INSERT OR UPDATE OR DELETE ON "EntreeSet"
FOR EACH ROW EXECUTE FUNCTION fn_file_achats();
DROP TRIGGER IF EXISTS "trg_LigneEntrees_FileAchats" ON "LigneEntrees";
CREATE TRIGGER "trg_LigneEntrees_FileAchats"
AFTER INSERT OR UPDATE OR DELETE ON "LigneEntrees"
FOR EACH ROW EXECUTE FUNCTION fn_file_achats();
DROP TRIGGER IF EXISTS "trg_LigneAvoirSet_FileAchats" ON "LigneAvoirSet";
CREATE TRIGGER "trg_LigneAvoirSet_FileAchats"
AFTER INSERT OR UPDATE OR DELETE ON "LigneAvoirSet"
FOR EACH ROW EXECUTE FUNCTION fn_file_achats();

CREATE OR REPLACE FUNCTION fn_file_produits() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO "StatsRecomputeQueue" ("ProduitId", "EnqueuedAt")
    SELECT DISTINCT l."ProduitId", now() FROM "LigneEntrees" l
     WHERE l."Id" IN (NEW."LigneEntreeId", OLD."LigneEntreeId");
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_StockTransactions_FileProduits" ON "StockTransactions";
CREATE TRIGGER "trg_StockTransactions_FileProduits"
AFTER INSERT OR UPDATE OR DELETE ON "StockTransactions"
FOR EACH ROW EXECUTE FUNCTION fn_file_produits();
""";

        public const string SqlDown = """
DROP TRIGGER IF EXISTS "trg_StockTransactions_FileProduits" ON "StockTransactions";
DROP TRIGGER IF EXISTS "trg_LigneAvoirSet_FileAchats" ON "LigneAvoirSet";
DROP TRIGGER IF EXISTS "trg_LigneEntrees_FileAchats" ON "LigneEntrees";
DROP TRIGGER IF EXISTS "trg_EntreeSet_FileAchats" ON "EntreeSet";
DROP TRIGGER IF EXISTS "trg_LigneSorties_FileAnalytique" ON "LigneSorties";
DROP TRIGGER IF EXISTS "trg_Sorties_FileAnalytique" ON "Sorties";
DROP TRIGGER IF EXISTS "trg_LigneEntrees_ProduitStock" ON "LigneEntrees";
DROP TRIGGER IF EXISTS "trg_LigneSorties_QteSortie" ON "LigneSorties";
DROP TRIGGER IF EXISTS "trg_LigneAvoirSet_MouvementStock_Suppression" ON "LigneAvoirSet";
DROP TRIGGER IF EXISTS "trg_LigneAvoirSet_MouvementStock" ON "LigneAvoirSet";
DROP TRIGGER IF EXISTS "trg_EntreeSet_FactureEnDouble" ON "EntreeSet";
DROP TRIGGER IF EXISTS "trg_LigneEntrees_EntreeCloturee" ON "LigneEntrees";
DROP TRIGGER IF EXISTS "trg_EntreeSet_EntreeCloturee" ON "EntreeSet";
DROP TRIGGER IF EXISTS "trg_LigneSorties_VenteBloquee" ON "LigneSorties";
DROP TRIGGER IF EXISTS "trg_ClientRelations_SoldeFamille" ON "ClientRelations";
DROP TRIGGER IF EXISTS "trg_Clients_SoldesCarteFamille" ON "Clients";
DROP TRIGGER IF EXISTS "trg_OperationCaisseSet_SessionCloturee" ON "OperationCaisseSet";
DROP TRIGGER IF EXISTS trg_sorties_to_ops_upd ON "Sorties";
DROP TRIGGER IF EXISTS trg_sorties_to_ops_ins ON "Sorties";
DROP FUNCTION IF EXISTS fn_file_produits();
DROP FUNCTION IF EXISTS fn_file_achats();
DROP FUNCTION IF EXISTS fn_file_ventes();
DROP FUNCTION IF EXISTS fn_ligne_entree_produit();
DROP FUNCTION IF EXISTS fn_recalculer_stock_produit(uuid);
DROP FUNCTION IF EXISTS fn_ligne_sortie_qte_sortie();
DROP FUNCTION IF EXISTS fn_recalculer_qte_sortie(integer);
DROP FUNCTION IF EXISTS fn_ligne_avoir_mouvement();
DROP FUNCTION IF EXISTS fn_facture_en_double();
DROP FUNCTION IF EXISTS dalvono_facture_en_double(uuid, text, integer);
DROP FUNCTION IF EXISTS fn_entree_cloturee();
DROP FUNCTION IF EXISTS fn_entree_cloturee_message(integer, boolean);
DROP FUNCTION IF EXISTS fn_vente_bloquee();
DROP FUNCTION IF EXISTS fn_client_soldes_groupes();
DROP FUNCTION IF EXISTS fn_recalculer_soldes_groupes(integer, text);
DROP FUNCTION IF EXISTS fn_operation_caisse_session_close();
DROP FUNCTION IF EXISTS fn_sortie_operations();
""";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(SqlUp);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(SqlDown);
        }
    }
}
