using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260703191209_AddOuvertureTiroirCaisseAndPinParams")]
    public partial class AddOuvertureTiroirCaisseAndPinParams : Migration
    {
    }
}
