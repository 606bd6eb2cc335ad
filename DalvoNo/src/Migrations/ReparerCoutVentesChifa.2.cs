using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260821190000_ReparerCoutVentesChifa")]
public partial class ReparerCoutVentesChifa : Migration
{
}
