using DalvoNo.Core.Data;
using DalvoNo.Core.Domain.Tenant;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Metadata;
using NpgsqlTypes;

#nullable disable

namespace DalvoNo.Migrations
{
    public partial class AlignerStockVracSurLesUnites : Migration
    {
    }
}
