namespace DalvoNo.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20260822142933_EcheanceFournisseurEnJours")]
    public partial class EcheanceFournisseurEnJours : Migration
    {
    }
}
