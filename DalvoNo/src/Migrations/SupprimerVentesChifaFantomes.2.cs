using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    public partial class SupprimerVentesChifaFantomes : Migration
    {
    }
}
