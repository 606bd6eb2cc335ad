using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260716212739_AddMobileOperationLog")]
    public partial class AddMobileOperationLog : Migration
    {
    }
}
