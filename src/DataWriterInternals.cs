/*
 * Shared helpers for the writer observables. One is a lock-guarded get-or-add on a concurrent
 * dictionary. The other is a factory that turns a DDS entity's event into an observable:
 * subscribing attaches a handler and disposing detaches it.
 */
using Rti.Dds.Core;
using Rti.Dds.Core.Status;
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace ElviLor.Enc.Net
{
    static class DdsDictionaryExtensions
    {
        /// <summary>
        /// Double-checked lookup: the lock-free read serves keys that already exist. The second
        /// read under gate stops the factory from running twice for one key, as long as every adder
        /// uses the same gate.
        /// </summary>
        internal static TValue GetOrAddSafe<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, object gate, Func<TKey, TValue> factory)
        {
            if ( dictionary.TryGetValue(key, out TValue? value ) )
            {
                return value;
            }

            lock ( gate )
            {
                if ( dictionary.TryGetValue(key, out value) )
                {
                    return value;
                }

                var newValue = factory(key);
                dictionary[key] = newValue;
                return newValue;
            }
        }
    }
    
    static class DDSEventExtensions
    {
        internal static IObservable<(TEntity entity, TStatus status)> CreateEventObservable<TEntity, TStatus, THandler>(
            this TEntity entity,
            Func<Action<TEntity, TStatus>, THandler> createHandler,
            Action<TEntity, THandler> subscribe,
            Action<TEntity, THandler> unsubscribe)
            where THandler : Delegate
        {
            // A null entity gives a sequence that completes at once, so callers need no null
            // check.
            if ( entity is null ) return Observable.Empty<(TEntity, TStatus)>();

            return Observable.Create<(TEntity entity, TStatus status)>(observer =>
            {
                var handler = createHandler((sender, status) =>
                {
                    observer.OnNext((sender, status));
                });

                subscribe(entity, handler);

                return Disposable.Create(() =>
                {
                    unsubscribe(entity, handler);
                });
            });
        }
    }
}
