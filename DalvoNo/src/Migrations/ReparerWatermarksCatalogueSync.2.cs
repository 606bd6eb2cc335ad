using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::DalvoNo.Models.AppDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260930120000_ReparerWatermarksCatalogueSync")]
public partial class ReparerWatermarksCatalogueSync : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
