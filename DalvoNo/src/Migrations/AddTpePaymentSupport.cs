using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260704141654_AddTpePaymentSupport")]
    public partial class AddTpePaymentSupport : Migration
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
