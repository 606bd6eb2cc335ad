/*
 * Reads and writes the Telephone value of a single ClientSet row by Id, creating a new DbContext
 * from the factory on each call and disposing it on return. Ids of zero or below short-circuit:
 * reads give null and writes do nothing.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Services
{
    public class ClientPhoneService : IClientPhoneService
    {
        private readonly Func<DbContext> _dbContextFactory;

        public ClientPhoneService( Func<DbContext> dbContextFactory )
        {
            _dbContextFactory = dbContextFactory;
        }

        public async Task<string?> GetPhoneAsync( int clientId )
        {
            if ( clientId <= 0 )
                return null;

            using var context = _dbContextFactory();
            // Returns null both when no row has this Id and when that row's Telephone is null.
            return await context.Set<ClientSet>()
                .AsNoTracking()
                .Where( c => c.Id == clientId )
                .Select( c => c.Telephone )
                .FirstOrDefaultAsync();
        }

        public async Task SavePhoneAsync( int clientId, string? phone )
        {
            if ( clientId <= 0 )
                return;

            using var context = _dbContextFactory();
            // This query is tracked, unlike the read, so SaveChangesAsync detects the Telephone
            // assignment.
            var client = context.Set<ClientSet>()
                .FirstOrDefault( c => c.Id == clientId );

            if ( client is null )
                return;

            client.Telephone = phone;
            await context.SaveChangesAsync();
        }
    }
}
