using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    /// <summary>Migration : ajout des alias sur ProduitsFournisseurs</summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261006055704_AjouterAliasProduitsFournisseurs")]
    public partial class AjouterAliasProduitsFournisseurs : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// The body of this migration is missing from the sources: what it added is part of the
        /// schema that InitialPostgres.Up creates, so applying it changes nothing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
