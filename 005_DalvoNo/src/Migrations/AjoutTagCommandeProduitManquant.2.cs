using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260809130741_AjoutTagCommandeProduitManquant")]
    public partial class AjoutTagCommandeProduitManquant : Migration
    {
    }
}
