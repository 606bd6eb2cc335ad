#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20260915200000_ReparerTauxPremiereLigneInstancesChifa")]
    public partial class ReparerTauxPremiereLigneInstancesChifa : Migration
    {
    }
}
