namespace DalvoNo.Models;

/// <summary>
/// An exchange operation waiting to be pushed to the portal (retried until TraiteLe is set).
/// </summary>
public class EchangeOutboxSet : DalvoNo.Core.Abstractions.IPKable<int>
{
    public int Id { get; set; }
    /// <summary>Idempotency key of the operation; one row per key.</summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public TypeOperationEchange TypeOperation { get; set; }
    public int? SortieId { get; set; }
    public Guid? TransfertPortailId { get; set; }
    public string? MotifRefus { get; set; }
    public int? EmployeSetId { get; set; }
    public DateTime CreeLe { get; set; }
    public DateTime? TraiteLe { get; set; }
    public string? Erreur { get; set; }
}
