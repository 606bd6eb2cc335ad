namespace DalvoNo.Migrations;

public partial class CentraleTarifFrancoGrossistes : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// This class has no [Migration] id, so EF never applies it, and its body is missing from
    /// the sources: what it added is part of the schema that InitialPostgres.Up creates.
    /// </summary>
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
    }

    /// <summary>
    /// EF Core instantiates migrations through this parameterless constructor.
    /// </summary>
    public CentraleTarifFrancoGrossistes()
    {
    }
}
