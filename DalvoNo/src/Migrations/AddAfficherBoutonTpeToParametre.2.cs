#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260818192140_AddAfficherBoutonTpeToParametre")]
    public partial class AddAfficherBoutonTpeToParametre : Migration { }
}
