/*
 * Contract for entities with a creation timestamp, an optional last-modification timestamp and an
 * optional integer id for each.
 */
namespace DalvoNo.Core.Abstractions;

public interface IAuditable
{
    DateTime CreatedAt { get; set; }
    int? CreatedBy { get; set; }
    DateTime? LastModifiedAt { get; set; }
    int? LastModifiedBy { get; set; }
}
