/*
 * Declares a partial Entity Framework Core migration class with an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

public partial class ReparerQteVracVenteUnite : Migration
{
    /// <summary>
    /// Runs only the base Migration constructor and adds no setup of its own.
    /// </summary>
    public ReparerQteVracVenteUnite()
    {
    }
}
