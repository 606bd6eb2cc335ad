/*
 * Defines a record keyed by an int Id, holding optional session and responsible user ids, action
 * and resource strings, and a creation timestamp.
 */
using DalvoNo.Core.Abstractions;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SqlTypes;

namespace DalvoNo.Core.Base
{
    public class AuditLog : IPKable, IPKable<int>
    {
        [Key]
        public int Id { get; set; }
        public int? SessionUserId { get; set; }
        public int? ResponsibleId { get; set; }
        public String? Action { get; set; }
        public string? Resource { get; set; }
        public string? ResourceId { get; set; }
        /// <summary>
        /// Defaults to local machine time, taken when the object is constructed.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
