using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class BoutiqueEnLigneLocale : Migration
    {
    }
}
