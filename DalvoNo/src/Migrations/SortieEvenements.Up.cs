/*
 * Creates the SortieEvenements table and its (SortieId, Id) index, then installs the trigger
 * functions that fill it. Every insert, update and delete on Sorties runs fn_sorties_zevenements
 * through three AFTER row triggers, and fn_lignesorties_zevenements does the same for
 * LigneSorties. The LigneSorties update trigger fires only when Qte, LigneEntreesId, PrixVente or
 * SortieId is in the SET list. Both functions branch on TG_OP, write one row per detected change
 * and stamp every row with txid_current(), so all events from one database transaction share a
 * Transaction value. The table is created first because the triggers' first firing inserts into
 * it.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class SortieEvenements
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Columns as the triggers fill them: Type names the event, Champ the field or flag,
            // Avant and Apres hold the old and new values as text, and Detail holds the
            // comma-joined flags on creation. Produit and Lot are non-empty only for line events.
            // EmployeId is the first non-null of the row's modifier, creator and sale employee,
            // and Identifie is true only when one was found. AutreSortieId links the other sale of
            // a remainder or of a moved line. For example, sale 9 inserted with ReliquatDeSortieId
            // 7 writes Creation on 9 pointing to 7 and Reliquat on 7 pointing to 9.
            migrationBuilder.CreateTable(
                name: "SortieEvenements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SortieId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Identifie = table.Column<bool>(type: "boolean", nullable: false),
                    Nature = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Type = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Champ = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Avant = table.Column<string>(type: "text", nullable: true),
                    Apres = table.Column<string>(type: "text", nullable: true),
                    Detail = table.Column<string>(type: "text", nullable: true),
                    Produit = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Lot = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EmployeId = table.Column<int>(type: "integer", nullable: true),
                    LigneSortieId = table.Column<int>(type: "integer", nullable: true),
                    AutreSortieId = table.Column<int>(type: "integer", nullable: true),
                    Transaction = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint, with no foreign key on SortieId,
                    // LigneSortieId or AutreSortieId. The Suppression and LigneRetiree rows
                    // written after a delete therefore stay in place although the sale or line
                    // they name is gone. Id comes from an identity column, so generated values
                    // grow with each event and order the events that share a Transaction.
                    table.PrimaryKey("PK_SortieEvenements", x => x.Id);
                });

            // The index lets a sale's history be found by SortieId and read in Id order. The
            // update branch writes one row per changed field, all with the same Transaction. For
            // example, changing TotalNet and setting IsDepannage gives a Montant row with the old
            // and new totals as text, and a Motif row with Champ Depannage, Avant false and Apres
            // true. An update that touches none of the watched columns writes nothing, because
            // every VALUES entry then has a null type and the WHERE drops it. A line moved to
            // another sale writes LigneTransferee on both sales, with Champ Vers on the old one
            // and De on the new one.
            migrationBuilder.CreateIndex(
                name: "IX_SortieEvenements_SortieId",
                table: "SortieEvenements",
                columns: new[] { "SortieId", "Id" });

            // The sale's history: each write on a sale or its lines leaves its events, grouped by
            // transaction (HistoriqueVente.Types; read by SortieEvenementsRepository). The
            // author is the employee the row names (last modifier, creator, then the sale's
            // employee).
            migrationBuilder.Sql(""""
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
    SELECT v_id, localtimestamp, v_emp IS NOT NULL, v_nature, e.type, e.champ, COALESCE(e.avant, ''), COALESCE(e.apres, ''),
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

CREATE OR REPLACE FUNCTION fn_lignesorties_zevenements() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    v_tx bigint := txid_current();
    v_ligne record;
    v_sortie record;
    v_autre record;
    v_produit text;
    v_lot text;
    v_lot_avant text;
BEGIN
    IF TG_OP = 'DELETE' THEN v_ligne := OLD; ELSE v_ligne := NEW; END IF;
    SELECT s."Id", s."Discriminator", COALESCE(s."LastModifiedBy", s."CreatedBy", s."EmployeSetId") AS emp INTO v_sortie
      FROM "Sorties" s WHERE s."Id" = v_ligne."SortieId";
    SELECT COALESCE(p."NomCommercial", ''), COALESCE(NULLIF(v_ligne."Lot", ''), l."Lot", '') INTO v_produit, v_lot
      FROM "LigneEntrees" l LEFT JOIN "Produits" p ON p."Id" = l."ProduitId"
     WHERE l."Id" = v_ligne."LigneEntreesId";

    IF TG_OP = 'INSERT' THEN
        INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                        "Detail", "Produit", "Lot", "EmployeId", "LigneSortieId", "Transaction")
        VALUES (NEW."SortieId", localtimestamp, v_sortie.emp IS NOT NULL, COALESCE(v_sortie."Discriminator", ''), 'LigneAjoutee',
                '', '', NEW."Qte"::text, '', COALESCE(v_produit, ''), COALESCE(v_lot, ''), v_sortie.emp, NEW."Id", v_tx);
    ELSIF TG_OP = 'DELETE' THEN
        INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                        "Detail", "Produit", "Lot", "EmployeId", "LigneSortieId", "Transaction")
        VALUES (OLD."SortieId", localtimestamp, v_sortie.emp IS NOT NULL, COALESCE(v_sortie."Discriminator", ''), 'LigneRetiree',
                '', OLD."Qte"::text, '', '', COALESCE(v_produit, ''), COALESCE(v_lot, ''), v_sortie.emp, OLD."Id", v_tx);
    ELSIF NEW."SortieId" <> OLD."SortieId" THEN
        -- A line moved to another sale: told on both.
        SELECT s."Discriminator", COALESCE(s."LastModifiedBy", s."CreatedBy", s."EmployeSetId") AS emp INTO v_autre
          FROM "Sorties" s WHERE s."Id" = OLD."SortieId";
        INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                        "Detail", "Produit", "Lot", "EmployeId", "LigneSortieId", "AutreSortieId", "Transaction")
        VALUES (OLD."SortieId", localtimestamp, v_autre.emp IS NOT NULL, COALESCE(v_autre."Discriminator", ''), 'LigneTransferee',
                'Vers', OLD."Qte"::text, '', '', COALESCE(v_produit, ''), COALESCE(v_lot, ''), v_autre.emp, NEW."Id", NEW."SortieId", v_tx),
               (NEW."SortieId", localtimestamp, v_sortie.emp IS NOT NULL, COALESCE(v_sortie."Discriminator", ''), 'LigneTransferee',
                'De', '', NEW."Qte"::text, '', COALESCE(v_produit, ''), COALESCE(v_lot, ''), v_sortie.emp, NEW."Id", OLD."SortieId", v_tx);
    ELSE
        SELECT COALESCE(NULLIF(OLD."Lot", ''), l."Lot", '') INTO v_lot_avant FROM "LigneEntrees" l WHERE l."Id" = OLD."LigneEntreesId";
        INSERT INTO "SortieEvenements" ("SortieId", "Date", "Identifie", "Nature", "Type", "Champ", "Avant", "Apres",
                                        "Detail", "Produit", "Lot", "EmployeId", "LigneSortieId", "Transaction")
        SELECT NEW."SortieId", localtimestamp, v_sortie.emp IS NOT NULL, COALESCE(v_sortie."Discriminator", ''), e.type,
               '', COALESCE(e.avant, ''), COALESCE(e.apres, ''), '', COALESCE(v_produit, ''), COALESCE(v_lot, ''), v_sortie.emp, NEW."Id", v_tx
          FROM (VALUES
                (CASE WHEN NEW."Qte" <> OLD."Qte" THEN 'LigneQte' END, OLD."Qte"::text, NEW."Qte"::text),
                (CASE WHEN NEW."LigneEntreesId" <> OLD."LigneEntreesId" THEN 'LigneLot' END, v_lot_avant, v_lot),
                (CASE WHEN NEW."PrixVente" <> OLD."PrixVente" THEN 'LignePrix' END, OLD."PrixVente"::text, NEW."PrixVente"::text)
               ) AS e(type, avant, apres)
         WHERE e.type IS NOT NULL;
    END IF;
    RETURN NULL;
END $$;

DROP TRIGGER IF EXISTS trg_sorties_zevenements_ins ON "Sorties";
CREATE TRIGGER trg_sorties_zevenements_ins AFTER INSERT ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_sorties_zevenements();
DROP TRIGGER IF EXISTS trg_sorties_zevenements_upd ON "Sorties";
CREATE TRIGGER trg_sorties_zevenements_upd AFTER UPDATE ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_sorties_zevenements();
DROP TRIGGER IF EXISTS trg_sorties_zevenements_del ON "Sorties";
CREATE TRIGGER trg_sorties_zevenements_del AFTER DELETE ON "Sorties"
FOR EACH ROW EXECUTE FUNCTION fn_sorties_zevenements();
DROP TRIGGER IF EXISTS trg_lignesorties_zevenements_ins ON "LigneSorties";
CREATE TRIGGER trg_lignesorties_zevenements_ins AFTER INSERT ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_lignesorties_zevenements();
DROP TRIGGER IF EXISTS trg_lignesorties_zevenements_upd ON "LigneSorties";
CREATE TRIGGER trg_lignesorties_zevenements_upd AFTER UPDATE OF "Qte", "LigneEntreesId", "PrixVente", "SortieId" ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_lignesorties_zevenements();
DROP TRIGGER IF EXISTS trg_lignesorties_zevenements_del ON "LigneSorties";
CREATE TRIGGER trg_lignesorties_zevenements_del AFTER DELETE ON "LigneSorties"
FOR EACH ROW EXECUTE FUNCTION fn_lignesorties_zevenements();
"""");
        }
    }
}
