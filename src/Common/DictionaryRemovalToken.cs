/*
 * Removes its key from the dictionary on the first Dispose only, even across threads; later calls
 * do nothing, even if the key has been added again.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ElviLor.Enc.Common;

/// <summary>
/// Dispose 시 사전에서 자신의 키를 제거하는 토큰
/// </summary>
public sealed class DictionaryRemovalToken<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary, TKey key) : IDisposable
    where TKey : notnull
{
    private int _isDisposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            dictionary.TryRemove(key, out _);
        }
    }
}
