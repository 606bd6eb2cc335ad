using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    /// <summary>Migration : ajout des alias sur ProduitsFournisseurs</summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261006055704_AjouterAliasProduitsFournisseurs")]
    public partial class AjouterAliasProduitsFournisseurs : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
