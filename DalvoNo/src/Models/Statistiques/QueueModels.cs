/*
 * Hold queued ids, a SortieId or an EntreeId, each with an EnqueuedAt time and its own long Id.
 */
#nullable disable
namespace DalvoNo.Models.Statistiques;

public class AnalyticsRecomputeQueue
{
    public long Id { get; set; }
    public int SortieId { get; set; }
    public System.DateTime EnqueuedAt { get; set; }
}

public class AchatsRecomputeQueue
{
    public long Id { get; set; }
    public int EntreeId { get; set; }
    public System.DateTime EnqueuedAt { get; set; }
}
