using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261019194848_TelegramOutboxRegleEtPremierMorceau")]
    public partial class TelegramOutboxRegleEtPremierMorceau : Migration
    {
    }
}
