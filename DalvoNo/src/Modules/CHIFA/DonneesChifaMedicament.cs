/*
 * Sealed positional record with value equality: decimal TarifRef, Generic text, three flags.
 */
namespace DalvoNo.Modules.CHIFA
{
    public sealed record DonneesChifaMedicament(decimal TarifRef, bool IsLocal, string Generic, bool IsMedicament, bool Remboursable);
}
