#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GarreDex.Core.Helpers;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    public partial class ReparerNetLotsEchangeRecu : Migration
    {
    }
}
