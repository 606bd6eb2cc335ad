/*
 * Nests a private readonly value record in the repository, holding an int id, two strings, a date
 * and a decimal.
 */
using System;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// As a record struct, two instances are equal exactly when all five fields match, so it works
    /// as a dictionary key.
    /// </summary>
    private readonly record struct PassageClient(int ClientId, string Nom, string Prenom, DateTime Jour, decimal Qte);
}
