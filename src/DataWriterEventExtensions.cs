/*
 * Exposes a DDS data writer's status events as Rx observables and adds flush and write helpers on
 * IDataWriter that tolerate a null Writer. Every event method hands the writer's Writer to
 * DDSEventExtensions.CreateEventObservable along with three lambdas: one wraps the Rx callback in
 * the event's own delegate type, one attaches that delegate and one detaches it. Subscribing
 * therefore adds a handler, and disposing the subscription removes it. When Writer is null, the
 * observables complete at once with no items, and the helpers return without doing anything.
 */
using Rti.Dds.Core;
using Rti.Dds.Core.Status;
using Rti.Dds.Publication;
using System;
using System.Reactive.Linq;

namespace ElviLor.Enc.Net
{
    public static class DataWriterEventExtensions
    {
        /// <summary>
        /// Each emitted pair holds the sender the library passes to the handler, together with the
        /// status. A null Writer yields an empty sequence rather than an exception.
        /// </summary>
        public static IObservable<(AnyDataWriter writer, LivelinessLostStatus status)> LivelinessLost(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, LivelinessLostStatus, LivelinessLostEventHandler>(
                    writer.Writer,
                    h => new LivelinessLostEventHandler(h),
                    (w, h) => w.LivelinessLost += h,
                    (w, h) => w.LivelinessLost -= h
                );

        /// <summary>
        /// The wiring matches the other events, but the payload here is the acknowledgment info
        /// itself rather than a status object.
        /// </summary>
        public static IObservable<(AnyDataWriter writer, AcknowledgmentInfo info)> ApplicationAcknowledgementReceived(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, AcknowledgmentInfo, ApplicationAcknowledgementReceivedEventHandler>(
                    writer.Writer,
                    h => new ApplicationAcknowledgementReceivedEventHandler(h),
                    (w, h) => w.ApplicationAcknowledgementReceived += h,
                    (w, h) => w.ApplicationAcknowledgementReceived -= h
                );

        /// <summary>
        /// Here the payload is the handle of the replaced instance.
        /// </summary>
        public static IObservable<(AnyDataWriter writer, InstanceHandle handle)> InstanceReplaced(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, InstanceHandle, InstanceReplacedEventHandler>(
                    writer.Writer,
                    h => new InstanceReplacedEventHandler(h),
                    (w, h) => w.InstanceReplaced += h,
                    (w, h) => w.InstanceReplaced -= h
                );

        /// <summary>
        /// Each subscription attaches its own handler, so two subscribers put two handlers on this
        /// event until both subscriptions are disposed.
        /// </summary>
        public static IObservable<(AnyDataWriter writer, OfferedDeadlineMissedStatus status)> OfferedDeadlineMissed(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, OfferedDeadlineMissedStatus, OfferedDeadlineMissedEventHandler>(
                    writer.Writer,
                    h => new OfferedDeadlineMissedEventHandler(h),
                    (w, h) => w.OfferedDeadlineMissed += h,
                    (w, h) => w.OfferedDeadlineMissed -= h
                );

        public static IObservable<(AnyDataWriter writer, OfferedIncompatibleQosStatus status)> OfferedIncompatibleQos(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, OfferedIncompatibleQosStatus, OfferedIncompatibleQosEventHandler>(
                    writer.Writer,
                    h => new OfferedIncompatibleQosEventHandler(h),
                    (w, h) => w.OfferedIncompatibleQos += h,
                    (w, h) => w.OfferedIncompatibleQos -= h
                );

        public static IObservable<(AnyDataWriter writer, PublicationMatchedStatus status)> PublicationMatched(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, PublicationMatchedStatus, PublicationMatchedEventHandler>(
                    writer.Writer,
                    h => new PublicationMatchedEventHandler(h),
                    (w, h) => w.PublicationMatched += h,
                    (w, h) => w.PublicationMatched -= h
                );

        public static IObservable<(AnyDataWriter writer, ReliableReaderActivityChangedStatus status)> ReliableReaderActivityChanged(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, ReliableReaderActivityChangedStatus, ReliableReaderActivityChangedEventHandler>(
                    writer.Writer,
                    h => new ReliableReaderActivityChangedEventHandler(h),
                    (w, h) => w.ReliableReaderActivityChanged += h,
                    (w, h) => w.ReliableReaderActivityChanged -= h
                );

        public static IObservable<(AnyDataWriter writer, ReliableWriterCacheChangedStatus status)> ReliableWriterCacheChanged(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, ReliableWriterCacheChangedStatus, ReliableWriterCacheChangedEventHandler>(
                    writer.Writer,
                    h => new ReliableWriterCacheChangedEventHandler(h),
                    (w, h) => w.ReliableWriterCacheChanged += h,
                    (w, h) => w.ReliableWriterCacheChanged -= h
                );

        /// <summary>
        /// The payload is the Cookie of the removed sample, not a status.
        /// </summary>
        public static IObservable<(AnyDataWriter writer, Cookie cookie)> SampleRemoved(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, Cookie, SampleRemovedEventHandler>(
                    writer.Writer,
                    h => new SampleRemovedEventHandler(h),
                    (w, h) => w.SampleRemoved += h,
                    (w, h) => w.SampleRemoved -= h
                );

        public static IObservable<(AnyDataWriter writer, ServiceRequestAcceptedStatus status)> ServiceRequestAccepted(this IDataWriter writer) =>
            DDSEventExtensions.CreateEventObservable<AnyDataWriter, ServiceRequestAcceptedStatus, ServiceRequestAcceptedEventHandler>(
                    writer.Writer,
                    h => new ServiceRequestAcceptedEventHandler(h),
                    (w, h) => w.ServiceRequestAccepted += h,
                    (w, h) => w.ServiceRequestAccepted -= h
                );
        /// <summary>
        /// Flushes the underlying writer. A null Writer is ignored, not reported.
        /// </summary>
        public static void Flush(this IDataWriter writer)
        {
            if ( writer.Writer is null ) return;
            writer.Writer.Flush();
        }

        /// <summary>
        /// Nothing checks the value's type or nullness here; the value goes as is to WriteUntyped.
        /// A null Writer makes the call a no-op.
        /// </summary>
        public static void Write(this IDataWriter writer, object value)
        {
            if(writer.Writer is null ) return ;
            writer.Writer.WriteUntyped(value);
        }

        /// <summary>
        /// For an argument that meets the constraints, overload resolution picks this method over
        /// the object overload. If Writer is not a DataWriter&lt;TSample&gt;, the sample is
        /// therefore dropped silently rather than falling back to WriteUntyped. A null value is
        /// also skipped without any error.
        /// </summary>
        public static void Write<TSample>(this IDataWriter writer, TSample value) where TSample : class, IEquatable<TSample>
        {
            if ( writer.Writer is null ) return;
            if ( writer.Writer is DataWriter<TSample> dataWriter && value is not null )
            {
                dataWriter.Write(value);
            }
        }
    }
}
