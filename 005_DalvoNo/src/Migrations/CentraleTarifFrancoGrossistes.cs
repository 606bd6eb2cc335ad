namespace DalvoNo.Migrations;

public partial class CentraleTarifFrancoGrossistes : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// EF Core instantiates migrations through this parameterless constructor.
    /// </summary>
    public CentraleTarifFrancoGrossistes()
    {
    }
}
