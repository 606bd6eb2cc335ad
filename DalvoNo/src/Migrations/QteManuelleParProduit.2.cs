using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class QteManuelleParProduit : Migration
    {
    }
}
