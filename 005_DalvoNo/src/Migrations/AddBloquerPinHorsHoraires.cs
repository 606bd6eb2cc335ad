using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260811191559_AddBloquerPinHorsHoraires")]
    public partial class AddBloquerPinHorsHoraires : Migration
    {
    }
}
