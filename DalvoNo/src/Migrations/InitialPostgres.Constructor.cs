/*
 * Gives the InitialPostgres migration an explicit, empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class InitialPostgres : Migration
    {
        /// <summary>
        /// Declared explicitly, it stays available even if another partial part adds constructors.
        /// </summary>
        public InitialPostgres() { }
    }
}
