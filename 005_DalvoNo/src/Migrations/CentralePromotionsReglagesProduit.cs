using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261113225848_CentralePromotionsReglagesProduit")]
public partial class CentralePromotionsReglagesProduit : Migration
{
}
