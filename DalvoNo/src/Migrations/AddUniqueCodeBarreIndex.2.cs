/*
 * Gives this Entity Framework Core migration a public parameterless constructor that does nothing.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    public partial class AddUniqueCodeBarreIndex : Migration
    {
        public AddUniqueCodeBarreIndex()
        {
        }
    }
}
