/*
 * Creates the task engine's schema: a Taches table of tasks, two child tables (events and
 * checklist steps), and standalone tables for routing per task type, recurring templates, engine
 * settings and employee presence. It then adds a partial index on the existing Sorties table. Only
 * TacheEvenements and TacheEtapes carry foreign keys, both to Taches.Id with cascade delete, so
 * they must be created after Taches; the other tables can come in any order. The integer employee
 * columns (EmployeSetId, PriseParEmployeId and the like) get no foreign keys, so the database ties
 * them to no employee row.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class TachesOfficine
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Taches holds one row per task. Id is a uuid with no value-generation annotation, so
            // every insert must supply it. Statut, Origine, Destinataire, PreuveExigee, NbRefus
            // and NiveauRelance are NOT NULL with no default, so inserts must give them values
            // too. All timestamps are "without time zone", so stored values carry no offset and
            // every writer and reader must use the same clock. RecurrenteId has no foreign key to
            // TachesRecurrentes, so deleting a template leaves its tasks' RecurrenteId unchanged.
            migrationBuilder.CreateTable(
                name: "Taches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Cle = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Type = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Titre = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Consigne = table.Column<string>(type: "text", nullable: true),
                    ObjetType = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    ObjetId = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Priorite = table.Column<int>(type: "integer", nullable: false),
                    Echeance = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EmployeSetId = table.Column<int>(type: "integer", nullable: true),
                    EmployePrefereId = table.Column<int>(type: "integer", nullable: true),
                    AffectationFerme = table.Column<bool>(type: "boolean", nullable: false),
                    ValidationAdmin = table.Column<bool>(type: "boolean", nullable: false),
                    CreeParEmployeId = table.Column<int>(type: "integer", nullable: true),
                    CreeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ProgrammeeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Statut = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    PriseParEmployeId = table.Column<int>(type: "integer", nullable: true),
                    PriseLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    TermineeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Origine = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Destinataire = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    TermineeParEmployeId = table.Column<int>(type: "integer", nullable: true),
                    FermeeParLaBase = table.Column<bool>(type: "boolean", nullable: false),
                    MotifBlocage = table.Column<string>(type: "text", nullable: true),
                    NbRefus = table.Column<int>(type: "integer", nullable: false),
                    DernierMotifRefus = table.Column<string>(type: "text", nullable: true),
                    NiveauRelance = table.Column<int>(type: "integer", nullable: false),
                    DerniereRelance = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    CompteurInitial = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CompteurRestant = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    UniteCompteur = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    PreuveExigee = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    RecurrenteId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // This Guid key is the principal column that the TacheEvenements and
                    // TacheEtapes foreign keys below point to.
                    table.PrimaryKey("PK_Taches", x => x.Id);
                });

            // Led by EmployeSetId, this index serves filters on the employee alone or on employee
            // plus status; filters on Statut alone are left to the next index.
            migrationBuilder.CreateIndex(
                name: "IX_Taches_Employe_Statut",
                table: "Taches",
                columns: new[] { "EmployeSetId", "Statut" });

            // Led by Statut, this index serves status-only filters and status plus Type, such as
            // picking the open tasks of one kind.
            migrationBuilder.CreateIndex(
                name: "IX_Taches_Statut_Type",
                table: "Taches",
                columns: new[] { "Statut", "Type" });

            // At most one task with a given non-null Cle can be open, meaning in one of the four
            // listed statuses, at any time. Rows with a null Cle or another status fall outside
            // the index, so any number of them can share a key. Example: with Cle 'x' in 'AFaire'
            // already stored, a second 'x' row in 'EnCours' fails the insert, while one in any
            // other status is accepted. A new open status left out of this list would let
            // duplicates through.
            migrationBuilder.CreateIndex(
                name: "UX_Taches_Cle_Ouverte",
                table: "Taches",
                column: "Cle",
                unique: true,
                filter: "\"Cle\" IS NOT NULL AND \"Statut\" IN ('AFaire','EnCours','Bloquee','AValider')");

            // TachesRoutage keeps one row per task Type; Destinataires is nullable and limited to
            // 400 characters. The delay and threshold columns are NOT NULL integers with no check
            // constraint, so zero or negative values are stored as given.
            migrationBuilder.CreateTable(
                name: "TachesRoutage",
                columns: table => new
                {
                    Type = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Destinataires = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    Seuil = table.Column<int>(type: "integer", nullable: false),
                    Actif = table.Column<bool>(type: "boolean", nullable: false),
                    DelaiRelanceMinutes = table.Column<int>(type: "integer", nullable: false),
                    DelaiEscaladeMinutes = table.Column<int>(type: "integer", nullable: false),
                    MaxTachesOuvertes = table.Column<int>(type: "integer", nullable: false),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the Type string itself, with the same 50-character limit as
                    // Taches.Type, so every task type fits but no foreign key links the two.
                    table.PrimaryKey("PK_TachesRoutage", x => x.Type);
                });

            // TachesRecurrentes holds recurring task templates. Its Id is an identity "by default"
            // column: the database generates a value when none is given but still accepts an
            // explicit one. Heure is stored as a PostgreSQL interval mapped to TimeSpan.
            // JoursSemaine and JourDuMois are plain NOT NULL integers with no range check.
            migrationBuilder.CreateTable(
                name: "TachesRecurrentes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Titre = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Consigne = table.Column<string>(type: "text", nullable: true),
                    Frequence = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    JoursSemaine = table.Column<int>(type: "integer", nullable: false),
                    JourDuMois = table.Column<int>(type: "integer", nullable: false),
                    Heure = table.Column<TimeSpan>(type: "interval", nullable: false),
                    DureeMinutes = table.Column<int>(type: "integer", nullable: false),
                    Destinataire = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Priorite = table.Column<int>(type: "integer", nullable: false),
                    PreuveExigee = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    ValidationAdmin = table.Column<bool>(type: "boolean", nullable: false),
                    Etapes = table.Column<string>(type: "text", nullable: true),
                    Actif = table.Column<bool>(type: "boolean", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Integer identity key, unlike Taches, whose Guid key comes from the inserting
                    // code.
                    table.PrimaryKey("PK_TachesRecurrentes", x => x.Id);
                });

            // TacheEvenements logs what happens to a task. It uses a bigint identity key, so the
            // log can outgrow the integer range of the other tables. TacheId is required, so each
            // event belongs to exactly one task.
            migrationBuilder.CreateTable(
                name: "TacheEvenements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TacheId = table.Column<Guid>(type: "uuid", nullable: false),
                    Le = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Type = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Auteur = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    EmployeSetId = table.Column<int>(type: "integer", nullable: true),
                    Texte = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TacheEvenements", x => x.Id);
                    // Cascade delete: removing a Taches row removes its events in the same
                    // statement. Code that deletes a task therefore needs no prior cleanup, but
                    // the task's history goes with it.
                    table.ForeignKey(
                        name: "FK_TacheEvenements_Taches_TacheId",
                        column: x => x.TacheId,
                        principalTable: "Taches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index on Le serves time-ordered or time-ranged reads of events across all tasks.
            migrationBuilder.CreateIndex(
                name: "IX_TacheEvenements_Le",
                table: "TacheEvenements",
                column: "Le");

            // PostgreSQL does not index a foreign key column on its own. This index keeps per-task
            // event reads, and the cascade from Taches, from scanning the whole log.
            migrationBuilder.CreateIndex(
                name: "IX_TacheEvenements_TacheId",
                table: "TacheEvenements",
                column: "TacheId");

            // TacheEtapes holds a task's checklist steps. Nothing makes (TacheId, Ordre) unique,
            // so the database accepts two steps at the same position. CocheeLe and
            // CocheeParEmployeId are independently nullable, so nothing here requires both to be
            // set together.
            migrationBuilder.CreateTable(
                name: "TacheEtapes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TacheId = table.Column<Guid>(type: "uuid", nullable: false),
                    Ordre = table.Column<int>(type: "integer", nullable: false),
                    Libelle = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    CocheeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    CocheeParEmployeId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TacheEtapes", x => x.Id);
                    // Same cascade as the events: deleting a task deletes its steps.
                    table.ForeignKey(
                        name: "FK_TacheEtapes_Taches_TacheId",
                        column: x => x.TacheId,
                        principalTable: "Taches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Covers step lookups by task and the cascade delete from Taches.
            migrationBuilder.CreateIndex(
                name: "IX_TacheEtapes_TacheId",
                table: "TacheEtapes",
                column: "TacheId");

            // ReglagesTaches holds the engine settings. Its integer Id has no value-generation
            // annotation, so the row's Id must be given on insert. HeureCompteRendu is an interval
            // mapped to TimeSpan, and the two last-run timestamps stay null until first set.
            migrationBuilder.CreateTable(
                name: "ReglagesTaches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    MoteurActif = table.Column<bool>(type: "boolean", nullable: false),
                    DernierePasse = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EscaladeTelegram = table.Column<bool>(type: "boolean", nullable: false),
                    DernierCompteRendu = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    CompteRenduSoir = table.Column<bool>(type: "boolean", nullable: false),
                    HeureCompteRendu = table.Column<TimeSpan>(type: "interval", nullable: false),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReglagesTaches", x => x.Id);
                });

            // PresencesEmployes keys presence on EmployeSetId. Poste is optional, while Depuis and
            // DernierSigne are required on every row.
            migrationBuilder.CreateTable(
                name: "PresencesEmployes",
                columns: table => new
                {
                    EmployeSetId = table.Column<int>(type: "integer", nullable: false),
                    Poste = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Depuis = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    DernierSigne = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // With the employee id as key, a second presence row for the same employee
                    // fails, so later signs of life must update the existing row.
                    table.PrimaryKey("PK_PresencesEmployes", x => x.EmployeSetId);
                });

            // The waiting CHIFA instances that the task detector reads (Detecteurs); Down drops it.
            migrationBuilder.Sql(
                "CREATE INDEX IF NOT EXISTS \"IX_Sorties_InstancesEnAttente\" ON \"Sorties\" (\"Date\") " +
                "WHERE \"Discriminator\" = 'SortieVenteChifaSet' AND \"IsInstance\" AND NOT \"IsInstanceReglee\";");
        }
    }
}
