/*
 * Carries the photo bytes of one product for a batch request.
 */
namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

public sealed class ProvisionRequestItem
{
    public List<byte[]> Photos { get; } = new();
}
