// STAND-IN for the RTI Connext DDS .NET API: publishers and data writers.
using Omg.Dds.Core;
using Rti.Dds.Core;
using Rti.Dds.Core.Status;
using Rti.Dds.Domain;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;

#pragma warning disable CS0067 // status events that this in-process bus never raises still exist for callers to attach to
namespace Rti.Dds.Publication
{
    public sealed class WriteParams
    {
        public InstanceHandle InstanceHandle { get; set; }
        public Rti.Dds.Core.Guid SourceGuid { get; set; }
    }

    public sealed class AcknowledgmentInfo { }
    public delegate void LivelinessLostEventHandler(AnyDataWriter sender, LivelinessLostStatus status);
    public delegate void ApplicationAcknowledgementReceivedEventHandler(AnyDataWriter sender, AcknowledgmentInfo info);
    public delegate void InstanceReplacedEventHandler(AnyDataWriter sender, InstanceHandle instance);
    public delegate void OfferedDeadlineMissedEventHandler(AnyDataWriter sender, OfferedDeadlineMissedStatus status);
    public delegate void OfferedIncompatibleQosEventHandler(AnyDataWriter sender, OfferedIncompatibleQosStatus status);
    public delegate void PublicationMatchedEventHandler(AnyDataWriter sender, PublicationMatchedStatus status);
    public delegate void ReliableReaderActivityChangedEventHandler(AnyDataWriter sender, ReliableReaderActivityChangedStatus status);
    public delegate void ReliableWriterCacheChangedEventHandler(AnyDataWriter sender, ReliableWriterCacheChangedStatus status);
    public delegate void SampleRemovedEventHandler(AnyDataWriter sender, Cookie cookie);
    public delegate void ServiceRequestAcceptedEventHandler(AnyDataWriter sender, ServiceRequestAcceptedStatus status);

    /// <summary>The untyped face of a data writer; writes are delivered synchronously unless the publisher holds them.</summary>
    public abstract class AnyDataWriter : Entity
    {
        readonly StatusEvent<PublicationMatchedEventHandler> _matched = new();
        readonly HashSet<InstanceHandle> _instances = new();
        internal readonly HashSet<AnyDataReader> Matched = new();
        internal int MatchedTotal;

        private protected AnyDataWriter(Entity topic) { WriterTopic = topic; }

        internal Entity WriterTopic { get; }
        internal string TopicName => ((ITopicDescription)WriterTopic).Name;
        internal string TopicTypeName => ((ITopicDescription)WriterTopic).TypeName;

        public event LivelinessLostEventHandler? LivelinessLost;
        public event ApplicationAcknowledgementReceivedEventHandler? ApplicationAcknowledgementReceived;
        public event InstanceReplacedEventHandler? InstanceReplaced;
        public event OfferedDeadlineMissedEventHandler? OfferedDeadlineMissed;
        public event OfferedIncompatibleQosEventHandler? OfferedIncompatibleQos;
        public event PublicationMatchedEventHandler PublicationMatched { add => _matched.Add(value); remove => _matched.Remove(value); }
        public event ReliableReaderActivityChangedEventHandler? ReliableReaderActivityChanged;
        public event ReliableWriterCacheChangedEventHandler? ReliableWriterCacheChanged;
        public event SampleRemovedEventHandler? SampleRemoved;
        public event ServiceRequestAcceptedEventHandler? ServiceRequestAccepted;

        internal void RaiseMatched(PublicationMatchedStatus s) => _matched.Raise(h => h(this, s));

        /// <summary>Delivery is synchronous, so there is nothing left to flush.</summary>
        public void Flush() { }
        public void WriteUntyped(object sample) => WriteCore(sample, null);
        public void WriteUntyped(object sample, WriteParams p) => WriteCore(sample, p);

        public InstanceHandle RegisterInstanceUntyped(object sample, WriteParams p)
        {
            Check(sample);
            // Each call makes a fresh handle, even for a sample with the same key; in DDS,
            // registering a key that is already registered gives back that instance's existing
            // handle.
            var h = NewHandle();
            lock (Bus.Sync) _instances.Add(h);
            return h;
        }

        public void UnregisterInstance(in InstanceHandle h)
        {
            var handle = h;
            lock (Bus.Sync)
                if (!_instances.Remove(handle) && !handle.IsNil) throw new DdsException($"Instance {handle} is not registered");
        }

        private protected abstract void Check(object? sample);

        private protected void WriteCore(object? sample, WriteParams? p)
        {
            Check(sample);
            var instance = p?.InstanceHandle ?? InstanceHandle.Nil;
            var publisher = (Publisher)Parent!;
            lock (Bus.Sync)
            {
                if (!Live) throw new DdsException(Disposed ? "DataWriter already disposed" : "DataWriter is not enabled");
                if (!instance.IsNil && !_instances.Contains(instance)) throw new DdsException($"Instance {instance} is not registered");
                // A held sample is copied now, so later changes to it by the caller are not published;
                // a sample delivered at once is copied per reader by Deliver.
                if (publisher.Holding) { publisher.Held.Add(new Outgoing(this, Copier.Copy(sample!), instance)); return; }
            }
            Bus.Deliver(new[] { new Outgoing(this, sample!, instance) });
        }
    }

    public class DataWriter<T> : AnyDataWriter
    {
        internal DataWriter(Topic<T> topic, DataWriterQos qos) : base(topic) { Topic = topic; Qos = qos; }

        public DataWriterQos Qos { get; set; }
        public Topic<T> Topic { get; }
        /// <summary>
        /// Does nothing in this stub; in DDS this call asserts the writer's liveliness by hand,
        /// which matters for the manual liveliness kinds.
        /// </summary>
        public void AssertLiveliness() { }
        public void Write(T sample) => WriteCore(sample, null);
        public void Write(T sample, WriteParams p) => WriteCore(sample, p);
        public InstanceHandle RegisterInstance(T sample, WriteParams p) => RegisterInstanceUntyped(sample!, p);
        /// <summary>Delivery is synchronous, so this returns at once.</summary>
        public void WaitForAsynchronousPublishing(TimeSpan maxWait) { }

        private protected override void Check(object? sample)
        {
            if (sample is not T) throw new DdsException($"Sample is not a {typeof(T).Name}");
        }
    }

    /// <summary>Creates writers; while publications are suspended or coherent changes are open, it holds their samples.</summary>
    public class Publisher : Entity
    {
        int _suspended, _coherent;
        internal readonly List<Outgoing> Held = new();

        internal Publisher(PublisherQos qos) { Qos = qos; }

        public PublisherQos Qos { get; set; }
        public DomainParticipant DomainParticipant => Participant;
        internal bool Holding => _suspended > 0 || _coherent > 0;
        internal override bool AutoEnableChildren => Qos?.EntityFactory.AutoEnableCreatedEntities ?? true;

        public DataWriter<T>? LookupDataWriter<T>(string topicName) => LookupDataWriter(topicName) as DataWriter<T>;

        public AnyDataWriter? LookupDataWriter(string topicName)
        {
            lock (Bus.Sync) return Children.OfType<AnyDataWriter>().FirstOrDefault(w => w.TopicName == topicName);
        }

        public DataWriter<T> CreateDataWriter<T>(Topic<T> topic, DataWriterQos? qos)
        {
            ArgumentNullException.ThrowIfNull(topic);
            return Adopt(new DataWriter<T>(topic, qos!));
        }

        public void DisposeContainedEntities() => DisposeChildren();
        internal override void OnDisposed() => Held.Clear();

        public void SuspendPublications() { lock (Bus.Sync) _suspended++; }
        public void ResumePublications() => Release(ref _suspended, "ResumePublications without SuspendPublications");
        public void BeginCoherentChanges() { lock (Bus.Sync) _coherent++; }
        public void EndCoherentChanges() => Release(ref _coherent, "EndCoherentChanges without BeginCoherentChanges");

        void Release(ref int count, string error)
        {
            Outgoing[] items;
            lock (Bus.Sync)
            {
                if (count == 0) throw new DdsException(error);
                if (--count > 0 || Holding) return;
                items = Held.ToArray();
                Held.Clear();
            }
            Bus.Deliver(items);
        }
    }
}
