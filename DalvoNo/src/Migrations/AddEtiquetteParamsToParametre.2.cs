using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260812202459_AddEtiquetteParamsToParametre")]
    public partial class AddEtiquetteParamsToParametre : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
