using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(Models.AppDbContext))]
    [Migration("20261014170000_ReparerLotsSurProduitsFusionnes")]
    public partial class ReparerLotsSurProduitsFusionnes : Migration
    {
    }
}
