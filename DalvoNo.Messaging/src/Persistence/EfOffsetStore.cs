/*
 * Keeps the Telegram polling offset in the Messaging_Config table, opening a new context per call;
 * the registration extension wires up FileOffsetStore instead.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Messaging.Core.Entities;
using DalvoNo.Messaging.Core.Interfaces;

namespace DalvoNo.Messaging.Persistence
{
    public class EfOffsetStore : IOffsetStore
    {
        private readonly Func<DbContext> _dbContextFactory;
        private const string Provider = "Telegram";

        public EfOffsetStore(Func<DbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>
        /// Returns 0 when no Telegram row exists yet, so the first poll asks for offset 1.
        /// </summary>
        public long GetLastUpdateId()
        {
            using var db = _dbContextFactory();
            return db.Set<MessagingConfig>()
                     .Where(c => c.ProviderName == Provider)
                     .Select(c => c.LastUpdateId)
                     .FirstOrDefault();
        }

        public void SaveLastUpdateId(long id)
        {
            using var db = _dbContextFactory();
            // Upsert: inserts the row on first save, otherwise updates the tracked entity;
            // SaveChanges writes either case.
            var entity = db.Set<MessagingConfig>().FirstOrDefault(x => x.ProviderName == Provider);

            if (entity == null)
            {
                db.Add(new MessagingConfig { ProviderName = Provider, LastUpdateId = id });
            }
            else
            {
                entity.LastUpdateId = id;
            }
            db.SaveChanges();
        }
    }
}
