using System.Collections;

namespace DalvoNo.Core.Messaging;

/// <summary>Un message qui ne porte qu'un seul élément, passé là où une liste est attendue.</summary>
public sealed class JustOneMessage<T> : IEnumerable<T>
{
    private readonly T _element;

    public JustOneMessage(T element) => _element = element;

    public IEnumerator<T> GetEnumerator()
    {
        yield return _element;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
