/*
 * Row pairing a product id with the time it was enqueued, keyed by a 64-bit id.
 */
using System;

namespace DalvoNo.Models
{
    public class StatsRecomputeQueue
    {
        public long Id { get; set; }
        public Guid ProduitId { get; set; }
        public DateTime EnqueuedAt { get; set; }
    }
}
