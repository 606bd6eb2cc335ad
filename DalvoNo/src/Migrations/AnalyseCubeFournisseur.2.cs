using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AnalyseCubeFournisseur : Migration
    {
    }
}
