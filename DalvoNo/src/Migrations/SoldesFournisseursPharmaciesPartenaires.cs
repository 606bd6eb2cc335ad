/*
 * Installs PostgreSQL functions and triggers that keep supplier and partner-pharmacy totals in the
 * database, then recomputes every existing row once. Each of the two fn_recalculer_* functions
 * rebuilds one row from scratch by summing the source tables, so it can be called any number of
 * times for the same id. The row triggers call these functions for the old owner and the new owner
 * of each changed EntreeSet or Sorties row. A BEFORE trigger on PharmaciePartenaireSet keeps
 * SoldeGlobal in step when only SoldeInitial is edited. Up runs SqlUp and Down runs SqlDown, each
 * as a single Sql operation.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// The supplier and partner-pharmacy figures kept by the database, as TriggersStockSoldesCaisse
    /// keeps the supplier's:
    /// - supplier: its credit notes (EntreeAvoirSet, Avoir_FournisseurId, TotalNet) and financial
    ///   discounts (EntreeFournisseurSet with IsRemiseFinanciere, TotalNet) come off TotalAchats,
    ///   so Solde = SoldeInitial + TotalAchats − TotalPayements is what is owed
    ///   (fn_recalculer_fournisseur; a credit note recomputes its supplier through
    ///   trg_EntreeSet_AvoirsEchanges, a discount through trg_EntreeSet_To_OperationsAndBalances);
    /// - partner pharmacy: TotalEchangeRecus = Σ TotalNet of its received exchanges
    ///   (EntreesEchangeRecuSet), TotalEchangeEnvoyes = Σ TotalNet of its sent exchanges
    ///   (SortieEchangeEnvoyeSet), SoldeGlobal = SoldeInitial + received − sent
    ///   (trg_EntreeSet_AvoirsEchanges, trg_Sorties_EchangesEnvoyes,
    ///   trg_PharmaciePartenaire_SoldeInitial).
    /// The existing suppliers and pharmacies are recomputed once.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214120000_SoldesFournisseursPharmaciesPartenaires")]
    public partial class SoldesFournisseursPharmaciesPartenaires : Migration
    {
        /// <summary>
        /// Supplier example: SoldeInitial 100, invoices with TotalNetFacture 1000, a credit note of
        /// TotalNet 150, a financial discount of TotalNet 50 and payments of 600 give TotalAchats
        /// 1000 − 200 = 800 and Solde 100 + 800 − 600 = 300. A discount row is itself an
        /// EntreeFournisseurSet, so its TotalNetFacture is also summed into the purchases. Pharmacy
        /// example: SoldeInitial 20, received 300 and sent 120 give SoldeGlobal 200. The row
        /// triggers run AFTER the write, so the sums already see the new row. An update that keeps
        /// the owner recomputes it once, through OLD. A null owner id returns at once.
        /// </summary>
        public const string SqlUp = """
-- Supplier figures: purchases less credit notes and financial discounts.
CREATE OR REPLACE FUNCTION fn_recalculer_fournisseur(p_fournisseur uuid) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF p_fournisseur IS NULL THEN RETURN; END IF;
    UPDATE "Fournisseurs" f
       SET "TotalAchats" = a.total_achats - d.total_deductions,
           "TotalPayements" = p.total_paiements,
           "Solde" = f."SoldeInitial" + a.total_achats - d.total_deductions - p.total_paiements
      FROM (SELECT COALESCE(SUM(e."TotalNetFacture"), 0) AS total_achats
              FROM "EntreeSet" e
             WHERE e."EntreeType" = 'EntreeFournisseurSet' AND e."FournisseurId" = p_fournisseur) a,
           (SELECT COALESCE(SUM(pf."Montant"), 0) AS total_paiements
              FROM "PaiementFournisseurSets" pf WHERE pf."FournisseurId" = p_fournisseur) p,
           (SELECT COALESCE(SUM(e."TotalNet"), 0) AS total_deductions
              FROM "EntreeSet" e
             WHERE (e."EntreeType" = 'EntreeAvoirSet' AND e."Avoir_FournisseurId" = p_fournisseur)
                OR (e."EntreeType" = 'EntreeFournisseurSet' AND COALESCE(e."IsRemiseFinanciere", false)
                    AND e."FournisseurId" = p_fournisseur)) d
     WHERE f."Id" = p_fournisseur;
END $$;

-- Partner pharmacy figures.
CREATE OR REPLACE FUNCTION fn_recalculer_pharmacie_partenaire(p_pharmacie integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF p_pharmacie IS NULL THEN RETURN; END IF;
    UPDATE "PharmaciePartenaireSet" ph
       SET "TotalEchangeRecus" = r.total_recus,
           "TotalEchangeEnvoyes" = s.total_envoyes,
           "SoldeGlobal" = ph."SoldeInitial" + r.total_recus - s.total_envoyes
      FROM (SELECT COALESCE(SUM(e."TotalNet"), 0) AS total_recus
              FROM "EntreeSet" e
             WHERE e."EntreeType" = 'EntreesEchangeRecuSet' AND e."PharmaciePartenaireId" = p_pharmacie) r,
           (SELECT COALESCE(SUM(so."TotalNet"), 0) AS total_envoyes
              FROM "Sorties" so
             WHERE so."Discriminator" = 'SortieEchangeEnvoyeSet' AND so."PharmaciePartenaireSetId" = p_pharmacie) s
     WHERE ph."Id" = p_pharmacie;
END $$;

-- A credit note recomputes its supplier, a received exchange its pharmacy (old and new one).
CREATE OR REPLACE FUNCTION fn_entree_avoirs_echanges() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_fournisseur(OLD."Avoir_FournisseurId");
        PERFORM fn_recalculer_pharmacie_partenaire(OLD."PharmaciePartenaireId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."Avoir_FournisseurId" IS DISTINCT FROM OLD."Avoir_FournisseurId") THEN
        PERFORM fn_recalculer_fournisseur(NEW."Avoir_FournisseurId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."PharmaciePartenaireId" IS DISTINCT FROM OLD."PharmaciePartenaireId") THEN
        PERFORM fn_recalculer_pharmacie_partenaire(NEW."PharmaciePartenaireId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_EntreeSet_AvoirsEchanges" ON "EntreeSet";
CREATE TRIGGER "trg_EntreeSet_AvoirsEchanges"
AFTER INSERT OR UPDATE OR DELETE ON "EntreeSet"
FOR EACH ROW EXECUTE FUNCTION fn_entree_avoirs_echanges();

-- A sent exchange recomputes its pharmacy (old and new one).
CREATE OR REPLACE FUNCTION fn_sortie_echange_envoye() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        PERFORM fn_recalculer_pharmacie_partenaire(OLD."PharmaciePartenaireSetId");
    END IF;
    IF TG_OP = 'INSERT' OR (TG_OP = 'UPDATE' AND NEW."PharmaciePartenaireSetId" IS DISTINCT FROM OLD."PharmaciePartenaireSetId") THEN
        PERFORM fn_recalculer_pharmacie_partenaire(NEW."PharmaciePartenaireSetId");
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS "trg_Sorties_EchangesEnvoyes" ON "Sorties";
CREATE TRIGGER "trg_Sorties_EchangesEnvoyes"
AFTER INSERT OR UPDATE OR DELETE ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_sortie_echange_envoye();

-- SoldeInitial typed on the pharmacy's record: the balance follows on the same row.
CREATE OR REPLACE FUNCTION fn_pharmacie_partenaire_solde_initial() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    NEW."SoldeGlobal" := NEW."SoldeInitial" + NEW."TotalEchangeRecus" - NEW."TotalEchangeEnvoyes";
    RETURN NEW;
END $$;

DROP TRIGGER IF EXISTS "trg_PharmaciePartenaire_SoldeInitial" ON "PharmaciePartenaireSet";
CREATE TRIGGER "trg_PharmaciePartenaire_SoldeInitial"
BEFORE INSERT OR UPDATE OF "SoldeInitial" ON "PharmaciePartenaireSet"
FOR EACH ROW EXECUTE FUNCTION fn_pharmacie_partenaire_solde_initial();

-- The figures already stored, once.
SELECT fn_recalculer_fournisseur(f."Id") FROM "Fournisseurs" f;
SELECT fn_recalculer_pharmacie_partenaire(ph."Id") FROM "PharmaciePartenaireSet" ph;
""";

        /// <summary>fn_recalculer_fournisseur as TriggersStockSoldesCaisse wrote it, and the suppliers recomputed by it.</summary>
        public const string SqlDown = """
DROP TRIGGER IF EXISTS "trg_PharmaciePartenaire_SoldeInitial" ON "PharmaciePartenaireSet";
DROP TRIGGER IF EXISTS "trg_Sorties_EchangesEnvoyes" ON "Sorties";
DROP TRIGGER IF EXISTS "trg_EntreeSet_AvoirsEchanges" ON "EntreeSet";
DROP FUNCTION IF EXISTS fn_pharmacie_partenaire_solde_initial();
DROP FUNCTION IF EXISTS fn_sortie_echange_envoye();
DROP FUNCTION IF EXISTS fn_entree_avoirs_echanges();
DROP FUNCTION IF EXISTS fn_recalculer_pharmacie_partenaire(integer);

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

SELECT fn_recalculer_fournisseur(f."Id") FROM "Fournisseurs" f;
""";

        /// <summary>
        /// CREATE OR REPLACE swaps fn_recalculer_fournisseur in place, so any trigger that already
        /// calls it picks up the deductions without being recreated. The DROP TRIGGER IF EXISTS
        /// before each CREATE TRIGGER lets the script run again on a database that already has
        /// them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // fn_recalculer_pharmacie_partenaire never lists SoldeInitial in its SET, so its
            // UPDATE does not fire the BEFORE UPDATE OF "SoldeInitial" trigger. That trigger only
            // reads the stored totals, so the two never loop.
            migrationBuilder.Sql(SqlUp);
        }

        /// <summary>
        /// Down drops the three triggers before the functions they run, because PostgreSQL refuses
        /// to drop a function that a trigger depends on unless CASCADE is given.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // fn_recalculer_fournisseur is put back in its earlier form rather than dropped, and
            // every supplier is recomputed, so the stored totals lose the deductions again. The
            // pharmacy columns keep the last values written to them.
            migrationBuilder.Sql(SqlDown);
        }
    }
}
