using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations;

[DbContext(typeof(Models.AppDbContext))]
[Migration("20261101120000_InstancesEnAttenteHorsChiffreAffaires")]
public partial class InstancesEnAttenteHorsChiffreAffaires : Migration
{
}
