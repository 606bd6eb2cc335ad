using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using DalvoNo.Core.Abstractions;
using System;

namespace DalvoNo.Core.DataAccess
{
    /// <summary>
    /// Generic repository for simple CRUD operations.
    /// </summary>
    /// <typeparam name="T">Entity type (reference type) implementing IPKable with int PK.</typeparam>
    public class Repository<T>
        : Repository<T, int>
        where T : class, IPKable<int>, new()
    {
        /// <summary>
        /// Pins the key type to int; all storage and context handling come from the base
        /// repository, which builds contexts through this factory.
        /// </summary>
        public Repository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
        {

        }
    }
}
