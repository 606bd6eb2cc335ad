using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260723185008_DropPsychotropeCodes")]
    public partial class DropPsychotropeCodes : Migration
    {
    }
}
