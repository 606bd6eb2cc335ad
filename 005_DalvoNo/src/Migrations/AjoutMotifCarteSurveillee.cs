using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using DalvoNo.Models;


#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261117152822_AjoutMotifCarteSurveillee")]
    public partial class AjoutMotifCarteSurveillee : Migration
    {
    }
}
