using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260919120000_AnnulationOperationCaisseCascade")]
public partial class AnnulationOperationCaisseCascade : Migration
{
}
