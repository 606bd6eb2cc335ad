/*
 * Seeds PostgreSQL lookup rows on upgrade: one CHIFA credit-client motif type, then 90 numbered
 * motifs under it and 90 under a HORS CHIFA debit type, linking each motif to its type by looking
 * up the type's ID by label.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoNo.Migrations;

[DbContext(typeof(Models.AppDbContext))]
[Migration("20260926100000_InstancesChifaHorsCreditClient")]
public partial class InstancesChifaHorsCreditClient : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql( // instances CHIFA
            @"INSERT INTO ""LkTypemotifCreditClients"" (""Libelle"", ""Nature"", ""Sort"", ""IsActive"") VALUES ('CHIFA','CHIFA',97,TRUE);");
        // Must run after the type insert above, since the subquery finds the new ID by label; r
        // runs 1 to 90, so r = 7 gives Reference CHIFA7 and Libelle "CHIFA 7".
        migrationBuilder.Sql( // motifs CHIFA
            @"INSERT INTO ""LkMotifCreditClients"" (""Reference"", ""ID_TYPEMOTIF"", ""Libelle"", ""IsActive"", ""Nature"")
            SELECT 'CHIFA' || r, (SELECT ""ID"" FROM ""LkTypemotifCreditClients"" WHERE ""Libelle"" = 'CHIFA'), 'CHIFA '||r, TRUE, 'CHIFA' FROM generate_series(1, 90) r;");
        // If no type matches both this label and DEBIT nature, the subquery yields NULL for
        // ID_TYPEMOTIF.
        migrationBuilder.Sql( // motifs Hors CHIFA
            @"INSERT INTO ""LkMotifCreditClients"" (""Reference"", ""ID_TYPEMOTIF"", ""Libelle"", ""IsActive"", ""Nature"")
            SELECT 'HCHIFA' || r, (SELECT ""ID"" FROM ""LkTypemotifCreditClients"" WHERE ""Libelle"" = 'HORS CHIFA' AND ""Nature"" = 'DEBIT'), 'HORS CHIFA '||r, TRUE, 'Hors CHIFA' FROM generate_series(1, 90) r;");
    }
}
