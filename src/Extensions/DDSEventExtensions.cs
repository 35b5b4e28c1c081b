/*
 * Wraps a DDS entity's status event as an observable of entity and status pairs. The caller
 * supplies a way to build a handler from a callback, plus the add and remove actions for the
 * event.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Rti.Dds.Core;
using Rti.Dds.Core.Policy;
using Rti.Dds.Core.Status;
using Rti.Dds.Domain;
using Rti.Dds.Dynamic;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;

namespace ElviLor.Enc.Net.Extensions;
internal static class DDSEventExtensions
{
    internal static IObservable<(TEntity Entity, TStatus Status)> CreateEventObservable<TEntity, TStatus, THandler>(TEntity entity, Func<Action<TEntity, TStatus>, THandler> createHandler,
                                                           Action<TEntity, THandler> subscribe, Action<TEntity, THandler> unsubscribe) where THandler : Delegate
    {
        // A null entity yields an empty sequence. Otherwise each subscriber gets its own handler,
        // attached on subscribe and detached when the subscription is disposed.
        return entity == null ? Observable.Empty<(TEntity Entity, TStatus Status)>() : Observable.Create<(TEntity Entity, TStatus Status)>(observer =>
        {
            // 创建事件处理器
            THandler handler = createHandler((sender, status) => observer.OnNext((sender, status)));
            // 订阅事件
            subscribe(entity, handler);
            // 返回资源释放句柄
            return Disposable.Create(() => unsubscribe(entity, handler));
        });

    }
}
