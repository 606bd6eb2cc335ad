/*
 * Creates the notification tables. NotificationRegles holds one rule per Type with its channels
 * and send hour, NotificationRegleCibles lists each rule's targets, and NotificationPushOutbox
 * queues push events with their outcome and attempt count. The rule table is created before the
 * target table because the targets' foreign key points to it.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class AddNotificationRegles
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Identity by default lets PostgreSQL number rows while still accepting an explicit
            // Id. CreeLe defaults to now() stored without time zone, so it holds the session's
            // local time. The other non-null columns have no default and must be supplied on
            // insert. SeuilPersonnalise keeps two decimals, e.g. 12.345 is stored as 12.35.
            migrationBuilder.CreateTable(
                name: "NotificationRegles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Type = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Actif = table.Column<bool>(type: "boolean", nullable: false),
                    ParPush = table.Column<bool>(type: "boolean", nullable: false),
                    ParTelegram = table.Column<bool>(type: "boolean", nullable: false),
                    HeureEnvoi = table.Column<int>(type: "integer", nullable: false),
                    Periodicite = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    DerniereFinRapportee = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SeuilPersonnalise = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CreeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false, defaultValueSql: "now()"),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationRegles", x => x.Id);
                });

            // Unique on Type: inserting a second rule with an existing type fails, so each type
            // has at most one rule.
            migrationBuilder.CreateIndex(
                name: "UX_NotificationRegles_Type",
                table: "NotificationRegles",
                column: "Type",
                unique: true);

            // Targets point to their rule through NotificationRegleSetId. TypeCible and CleCible
            // are required and limited to 20 and 60 characters, while Libelle is optional.
            migrationBuilder.CreateTable(
                name: "NotificationRegleCibles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    NotificationRegleSetId = table.Column<int>(type: "integer", nullable: false),
                    TypeCible = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    CleCible = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    Libelle = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationRegleCibles", x => x.Id);
                    // The constraint name is 63 characters, PostgreSQL's identifier limit, hence
                    // its cut ending with ~. With Cascade, deleting a rule deletes its targets.
                    table.ForeignKey(
                        name: "FK_NotificationRegleCibles_NotificationRegles_NotificationRegl~",
                        column: x => x.NotificationRegleSetId,
                        principalTable: "NotificationRegles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Not unique, so a rule may list the same key twice. Because it leads with
            // NotificationRegleSetId, it also serves lookups of all targets of one rule.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationRegleCibles_Regle_Cle",
                table: "NotificationRegleCibles",
                columns: new[] { "NotificationRegleSetId", "CleCible" });

            // Each row holds an event type, a key of up to 120 characters and a JSON payload.
            // EnvoyeLe, Succes and Reponse are nullable, and Reponse is limited to 300 characters.
            // Tentatives is non-null without a default, and CreeLe defaults to now() like the
            // rules table.
            migrationBuilder.CreateTable(
                name: "NotificationPushOutbox",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TypeEvenement = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    CleUnicite = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    DonneesJson = table.Column<string>(type: "text", nullable: true),
                    CreeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false, defaultValueSql: "now()"),
                    EnvoyeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Succes = table.Column<bool>(type: "boolean", nullable: true),
                    Reponse = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Tentatives = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationPushOutbox", x => x.Id);
                });

            // A plain index on the nullable EnvoyeLe. PostgreSQL B-tree indexes also store null
            // entries, so IS NULL lookups can use it too.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationPushOutbox_EnvoyeLe",
                table: "NotificationPushOutbox",
                column: "EnvoyeLe");
        }
    }
}
