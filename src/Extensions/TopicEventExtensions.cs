/*
 * Exposes a topic's InconsistentTopic event as an observable, built with
 * DDSEventExtensions.CreateEventObservable.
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

public static class TopicEventExtensions
{
    /// <summary>
    /// The handler's arguments are forwarded unchanged to the callback, so each event reaches the
    /// observer as a pair of the sending topic and its status.
    /// </summary>
    public static IObservable<(IAnyTopic Sender, InconsistentTopicStatus Status)> InconsistentTopic(this IAnyTopic topic) => DDSEventExtensions.CreateEventObservable<IAnyTopic, InconsistentTopicStatus, InconsistentTopicEventHandler>(topic,
                                                                         createHandler: handlerfunc => new InconsistentTopicEventHandler((t, s) => handlerfunc(t, s)),
                                                                         unsubscribe: (t, handler) => t.InconsistentTopic -= handler,
                                                                         subscribe: (t, handler) => t.InconsistentTopic += handler);
}
