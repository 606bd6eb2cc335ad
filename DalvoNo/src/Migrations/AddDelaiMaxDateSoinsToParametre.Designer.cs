using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260729230339_AddDelaiMaxDateSoinsToParametre")]
    public partial class AddDelaiMaxDateSoinsToParametre : Migration
    {
    }
}
