using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CommandeRepository : Repository<CommandeSet, Guid>
    {
    }
}
