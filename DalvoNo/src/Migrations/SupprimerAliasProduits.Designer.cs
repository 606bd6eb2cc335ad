#pragma warning disable 1591

namespace DalvoNo.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::DalvoNo.Models.AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261106185602_SupprimerAliasProduits")]
    partial class SupprimerAliasProduits
    {
    }
}
