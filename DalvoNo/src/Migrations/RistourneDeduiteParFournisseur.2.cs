using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20261104122921_RistourneDeduiteParFournisseur")]
    public partial class RistourneDeduiteParFournisseur : Migration
    {
    }
}
