/*
 * Hands out one change token per key and fires it on demand: SignalChange cancels and disposes the
 * key's current source, then stores a fresh one so later GetChangeToken calls get an unfired
 * token.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Primitives;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Core.ForeignKeys;

public class CacheSignalManager : ICacheSignalManager
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _tokens = new();

    public IChangeToken GetChangeToken(string key)
    {
        return new CancellationChangeToken(_tokens.GetOrAdd(key, _ => new CancellationTokenSource()).Token);
    }

    public void SignalChange(string key)
    {
        if (_tokens.TryRemove(key, out var oldTs))
        {
            oldTs.Cancel();
            oldTs.Dispose();
        }

        _tokens.TryAdd(key, new CancellationTokenSource());
    }
}
