using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260902231336_ValeurBonusEntreeQuatreDecimales")]
    public partial class ValeurBonusEntreeQuatreDecimales : Migration
    {
    }
}
