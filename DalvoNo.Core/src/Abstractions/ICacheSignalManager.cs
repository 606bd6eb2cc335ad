/*
 * Contract linking string keys to IChangeToken instances, with SignalChange to report a change for
 * a given key.
 */
using Microsoft.Extensions.Primitives;

namespace DalvoNo.Core.Abstractions;

public interface ICacheSignalManager
{
    IChangeToken GetChangeToken(string key);
    void SignalChange(string key);
}
