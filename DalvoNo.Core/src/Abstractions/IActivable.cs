/*
 * Contract for types exposing a read-only Actif flag, required by the Active lookup methods of
 * IForeignKeyCacheService.
 */
namespace DalvoNo.Core.Abstractions;

public interface IActivable
{
    bool Actif { get; }
}
