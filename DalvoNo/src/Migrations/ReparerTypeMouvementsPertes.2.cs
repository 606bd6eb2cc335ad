/*
 * Part of an Entity Framework Core migration class, contributing a public parameterless
 * constructor with an empty body.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    public partial class ReparerTypeMouvementsPertes : Migration
    {
        /// <summary>
        /// The body adds no setup of its own, so the base Migration constructor does the
        /// construction work.
        /// </summary>
        public ReparerTypeMouvementsPertes()
        {
        }
    }
}
