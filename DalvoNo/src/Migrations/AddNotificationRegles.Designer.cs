namespace DalvoNo.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260804150444_AddNotificationRegles")]
public partial class AddNotificationRegles : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// EF Core creates migrations through reflection, so this parameterless constructor must remain
    /// public.
    /// </summary>
    public AddNotificationRegles()
    {
    }
}
