#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260709185624_AddDernierSequenceLotToProduit")]
    public partial class AddDernierSequenceLotToProduit : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
