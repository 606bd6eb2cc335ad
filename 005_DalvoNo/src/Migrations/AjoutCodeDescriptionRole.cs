using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

#pragma warning disable CA1814 // Préférer les tableaux de rectangles aux tableaux de tableaux

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AjoutCodeDescriptionRole : Migration
    {
    }
}
