namespace DalvoNo.Core.Abstractions;

/// <summary>
/// The key type is covariant, so an IPKable of a derived key type can be used as one of a base key
/// type.
/// </summary>
public interface IPKable<out TKey>
{
    TKey Id { get; }
}

/// <summary>
/// Integer-key form: the key type of most entities.
/// </summary>
public interface IPKable : IPKable<int>
{
}
