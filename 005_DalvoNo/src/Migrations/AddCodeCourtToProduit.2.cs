using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260709184329_AddCodeCourtToProduit")]
    public partial class AddCodeCourtToProduit : Migration
    {
    }
}
