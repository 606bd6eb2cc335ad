using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

public partial class AddAfficherTueursMajorationChifa : Migration
{
}
