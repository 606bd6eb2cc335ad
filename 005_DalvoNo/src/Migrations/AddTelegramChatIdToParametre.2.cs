using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260703153658_AddTelegramChatIdToParametre")]
    public partial class AddTelegramChatIdToParametre : Migration
    {
    }
}
