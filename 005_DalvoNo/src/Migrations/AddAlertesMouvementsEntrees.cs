#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261020223027_AddAlertesMouvementsEntrees")]
    public partial class AddAlertesMouvementsEntrees : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
