using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Base;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// A singleton that processes audit writes in the background via a Channel.
/// Writes to a separate DB context to keep audit commits isolated.
/// </summary>
public sealed class AuditBackgroundService
{
    private const int MaxRecords = 50_000;
    
    private int _batchCount;
    private readonly Func<DbContext> _dbFactory;
    private readonly Channel<AuditLog> _channel = Channel.CreateUnbounded<AuditLog>();
 
    public AuditBackgroundService(Func<DbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        // The reader loop starts in the constructor and runs for the life of the instance, so only
        // one instance should be created.
        _ = Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// The channel is unbounded, so TryWrite only fails once the writer is completed. Its result is
    /// ignored.
    /// </summary>
    public void Enqueue(AuditLog log) => _channel.Writer.TryWrite(log);

    private async Task ProcessQueueAsync()
    {
        await foreach (var log in _channel.Reader.ReadAllAsync())
        {
            try
            {
                using var db = _dbFactory();
                db.Set<AuditLog>().Add(log);
                await db.SaveChangesAsync();

                // After every 100 saved logs, rows beyond the newest MaxRecords by Timestamp are
                // deleted, keeping the table near 50,000 rows.
                if (++_batchCount >= 100)
                {
                    _batchCount = 0;
                    await db.Database.ExecuteSqlRawAsync(
                        $"DELETE FROM AuditLogs " +
                        $"WHERE Id IN (SELECT Id FROM AuditLogs ORDER BY Timestamp DESC OFFSET {MaxRecords} ROWS)"
                    );
                }
            }
            catch { /* Background log writes should never crash the app */ }
        }
    }
}
