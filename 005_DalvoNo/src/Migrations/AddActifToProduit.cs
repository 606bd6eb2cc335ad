#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;
namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260724151009_AddActifToProduit")]
    public partial class AddActifToProduit : Migration
    {
    }
}
