/*
 * An Entity Framework Core migration whose upgrade deletes every SyncMetadata row; its downgrade
 * does nothing, so rolling back does not restore those rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;
namespace DalvoNo.Migrations;

  /// <inheritdoc />
  [DbContext(typeof(AppDbContext))]
  [Migration("20261015100000_ReparerWatermarksSyncRecouvrement")]
  public partial class ReparerWatermarksSyncRecouvrement : Migration
  {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
      // With no WHERE clause, all rows go, and the double quotes keep the table name's exact case.
      migrationBuilder.Sql("DELETE FROM \"SyncMetadata\";");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
  }
