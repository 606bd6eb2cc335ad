/*
 * Adds an empty public constructor to one part of a partial Entity Framework Core migration class.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace DalvoNo.Migrations;
using DalvoNo.Models;

public partial class ReparationsAuditStatistiques : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// Parameterless, so EF Core migration tooling can instantiate the class by reflection.
    /// </summary>
    public ReparationsAuditStatistiques() { }
}
