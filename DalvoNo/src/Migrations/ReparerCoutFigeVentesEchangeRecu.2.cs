#pragma warning disable CA1512, CA1720, CA2101, CS0108, CS1591, CS1998, IDE1006
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    public partial class ReparerCoutFigeVentesEchangeRecu : Migration
    {
    }
}
