#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace DalvoNo.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260807185621_AjoutRoleParDefaut")]
public partial class AjoutRoleParDefaut : Migration
{
    /// <summary>
    /// The body of this migration is missing from the sources: what it added is part of the
    /// schema that InitialPostgres.Up creates, so applying it changes nothing.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
}
