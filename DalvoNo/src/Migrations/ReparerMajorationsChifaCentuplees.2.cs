using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20260907184007_ReparerMajorationsChifaCentuplees")]
    public partial class ReparerMajorationsChifaCentuplees : Migration
    {
    }
}
