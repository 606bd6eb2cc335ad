using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260823090000_NbrUnitesParConditionnementSurProduit")]
    public partial class NbrUnitesParConditionnementSurProduit : Migration
    {
    }
}
