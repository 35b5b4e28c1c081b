// SIGNATURES ONLY, derived from the call sites in src (see rti-api.md). No body here does the real work:
// every member that src relies on must get working behaviour in stubs/ before its issue is resolved.
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rti.Dds.Core
{
    public abstract class Entity : IDisposable
    {
        public InstanceHandle InstanceHandle => default;
        public bool Enabled => false;
        public void Enable() { }
        public EntityLock Lock() => new EntityLock();
        public void Dispose() { }
    }
    public sealed class EntityLock : IDisposable { public void Dispose() { } }
    public readonly struct InstanceHandle : IEquatable<InstanceHandle>
    {
        public static InstanceHandle Nil => default;
        public bool Equals(InstanceHandle other) => true;
    }
    public readonly struct Guid { public static Guid Auto => default; }
    public sealed class Cookie { }
}


namespace Rti.Dds.Core.Status
{
    public struct InconsistentTopicStatus { }
    public struct LivelinessLostStatus { }
    public struct OfferedDeadlineMissedStatus { }
    public struct OfferedIncompatibleQosStatus { }
    public struct PublicationMatchedStatus { }
    public struct ReliableReaderActivityChangedStatus { }
    public struct ReliableWriterCacheChangedStatus { }
    public struct ServiceRequestAcceptedStatus { }
    public struct SubscriptionMatchedStatus { }
    public struct RequestedDeadlineMissedStatus { }
    public struct RequestedIncompatibleQosStatus { }
    public struct SampleLostStatus { }
    public struct SampleRejectedStatus { }
}

namespace Rti.Dds.Domain
{
    using Rti.Dds.Core;
    using Rti.Dds.Core.Policy;
    public sealed class DomainParticipantFactory
    {
        public static DomainParticipantFactory Instance { get; } = new();
        public DomainParticipantFactoryQos Qos { get; set; } = new();
        public DomainParticipant? LookupParticipant(int domainId) => null;
        public DomainParticipant? LookupParticipant(string name) => null;
        public DomainParticipant CreateParticipant(int domainId, DomainParticipantQos qos) => null!;
    }
    public class DomainParticipant : Entity
    {
        public DomainParticipantQos Qos { get; set; } = null!;
        public int DomainId => 0;
        public void AssertLiveliness() { }
        public void AddPeer(string peer) { }
        public void RemovePeer(string peer) { }
        public void IgnoreParticipant(in InstanceHandle h) { }
        public void IgnorePublication(in InstanceHandle h) { }
        public void IgnoreSubscription(in InstanceHandle h) { }
        public void IgnoreTopic(in InstanceHandle h) { }
        public bool ContainsEntity(in InstanceHandle h) => false;
        public void DisposeContainedEntities() { }
        public Rti.Dds.Topics.ITopicDescription LookupTopicDescription(string name) => null!;
        public Rti.Dds.Publication.Publisher? LookupPublisher(string name) => null;
        public Rti.Dds.Subscription.Subscriber? LookupSubscriber(string name) => null;
        public Rti.Dds.Topics.Topic<T> CreateTopic<T>(string topicName, string typeName, Rti.Dds.Topics.TopicQos qos) => null!;
        public Rti.Dds.Topics.ContentFilteredTopic<T> CreateContentFilteredTopic<T>(string name, Rti.Dds.Topics.Topic<T> related, Rti.Dds.Topics.Filter filter) => null!;
        public Rti.Dds.Publication.Publisher CreatePublisher(Rti.Dds.Publication.PublisherQos qos) => null!;
        public Rti.Dds.Subscription.Subscriber CreateSubscriber(Rti.Dds.Subscription.SubscriberQos qos) => null!;
    }
}

namespace Rti.Dds.Topics
{
    using Rti.Dds.Core;
    using Rti.Dds.Core.Status;
    public interface ITopicDescription { string Name { get; } string TypeName { get; } }
    public delegate void InconsistentTopicEventHandler(IAnyTopic sender, InconsistentTopicStatus status);
    public interface IAnyTopic : ITopicDescription { event InconsistentTopicEventHandler InconsistentTopic; }
    public class Filter
    {
        public Filter(string expression) { }
        public Filter(string expression, IEnumerable<string> parameters) { }
    }
    public class Topic<T> : Entity, IAnyTopic
    {
        public string Name => "";
        public string TypeName => "";
        public TopicQos Qos { get; set; } = null!;
        public Rti.Dds.Domain.DomainParticipant DomainParticipant => null!;
        public event InconsistentTopicEventHandler? InconsistentTopic;
    }
    public abstract class AnyContentFilteredTopic { }
    public class ContentFilteredTopic<T> : AnyContentFilteredTopic, ITopicDescription, IDisposable
    {
        public string Name => "";
        public string TypeName => "";
        public Filter Filter { get; set; } = null!;
        public IEnumerable<string> FilterParameters { get; set; } = Array.Empty<string>();
        public Rti.Dds.Domain.DomainParticipant DomainParticipant => null!;
        public void Dispose() { }
    }
}

namespace Rti.Dds.Publication
{
    using Rti.Dds.Core;
    using Rti.Dds.Core.Policy;
    using Rti.Dds.Core.Status;
    public sealed class WriteParams
    {
        public InstanceHandle InstanceHandle { get; set; }
        public Rti.Dds.Core.Guid SourceGuid { get; set; }
    }
    public sealed class AcknowledgmentInfo { }
    public delegate void LivelinessLostEventHandler(AnyDataWriter w, LivelinessLostStatus s);
    public delegate void ApplicationAcknowledgementReceivedEventHandler(AnyDataWriter w, AcknowledgmentInfo s);
    public delegate void InstanceReplacedEventHandler(AnyDataWriter w, InstanceHandle s);
    public delegate void OfferedDeadlineMissedEventHandler(AnyDataWriter w, OfferedDeadlineMissedStatus s);
    public delegate void OfferedIncompatibleQosEventHandler(AnyDataWriter w, OfferedIncompatibleQosStatus s);
    public delegate void PublicationMatchedEventHandler(AnyDataWriter w, PublicationMatchedStatus s);
    public delegate void ReliableReaderActivityChangedEventHandler(AnyDataWriter w, ReliableReaderActivityChangedStatus s);
    public delegate void ReliableWriterCacheChangedEventHandler(AnyDataWriter w, ReliableWriterCacheChangedStatus s);
    public delegate void SampleRemovedEventHandler(AnyDataWriter w, Cookie s);
    public delegate void ServiceRequestAcceptedEventHandler(AnyDataWriter w, ServiceRequestAcceptedStatus s);
    public abstract class AnyDataWriter : Entity
    {
        public event LivelinessLostEventHandler? LivelinessLost;
        public event ApplicationAcknowledgementReceivedEventHandler? ApplicationAcknowledgementReceived;
        public event InstanceReplacedEventHandler? InstanceReplaced;
        public event OfferedDeadlineMissedEventHandler? OfferedDeadlineMissed;
        public event OfferedIncompatibleQosEventHandler? OfferedIncompatibleQos;
        public event PublicationMatchedEventHandler? PublicationMatched;
        public event ReliableReaderActivityChangedEventHandler? ReliableReaderActivityChanged;
        public event ReliableWriterCacheChangedEventHandler? ReliableWriterCacheChanged;
        public event SampleRemovedEventHandler? SampleRemoved;
        public event ServiceRequestAcceptedEventHandler? ServiceRequestAccepted;
        public void Flush() { }
        public void WriteUntyped(object sample) { }
        public void WriteUntyped(object sample, WriteParams p) { }
        public InstanceHandle RegisterInstanceUntyped(object sample, WriteParams p) => default;
        public void UnregisterInstance(in InstanceHandle h) { }
    }
    public class DataWriter<T> : AnyDataWriter
    {
        public DataWriterQos Qos { get; set; } = null!;
        public Rti.Dds.Topics.Topic<T> Topic => null!;
        public void AssertLiveliness() { }
        public void Write(T sample) { }
        public void Write(T sample, WriteParams p) { }
        public InstanceHandle RegisterInstance(T sample, WriteParams p) => default;
        public void WaitForAsynchronousPublishing(TimeSpan maxWait) { }
    }
    public class Publisher : Entity
    {
        public PublisherQos Qos { get; set; } = null!;
        public Rti.Dds.Domain.DomainParticipant DomainParticipant => null!;
        public DataWriter<T>? LookupDataWriter<T>(string topicName) => null;
        public AnyDataWriter? LookupDataWriter(string topicName) => null;
        public DataWriter<T> CreateDataWriter<T>(Rti.Dds.Topics.Topic<T> topic, DataWriterQos? qos) => null!;
        public void DisposeContainedEntities() { }
        public void SuspendPublications() { }
        public void ResumePublications() { }
        public void BeginCoherentChanges() { }
        public void EndCoherentChanges() { }
    }
}

namespace Rti.Dds.Subscription
{
    using Rti.Dds.Core;
    using Rti.Dds.Core.Policy;
    using Rti.Dds.Core.Status;
    [Flags] public enum SampleState { Read = 1, NotRead = 2, Any = 3 }
    [Flags] public enum ViewState { New = 1, NotNew = 2, Any = 3 }
    [Flags] public enum InstanceState { Alive = 1, NotAliveDisposed = 2, NotAliveNoWriters = 4, Any = 7 }
    public sealed class DataState
    {
        public static DataState Any => new();
        public static DataState With(SampleState s, ViewState v, InstanceState i) => new();
    }
    public class ReadCondition { }
    public class QueryCondition : ReadCondition { }
    public sealed class Query { public Query(string expression, IEnumerable<string> parameters) { } }
    public sealed class LoanedSamples<T> : IDisposable
    {
        public IEnumerable<T> ValidData() => Array.Empty<T>();
        public void Dispose() { }
    }
    public sealed class Selector<T>
    {
        public Selector<T> WithCondition(ReadCondition c) => this;
        public Selector<T> WithMaxSamples(int n) => this;
        public LoanedSamples<T> Take() => new();
    }
    public delegate void DataAvailableEventHandler(AnyDataReader reader);
    public delegate void SubscriptionMatchedEventHandler(AnyDataReader r, SubscriptionMatchedStatus s);
    public delegate void RequestedDeadlineMissedEventHandler(AnyDataReader r, RequestedDeadlineMissedStatus s);
    public delegate void RequestedIncompatibleQosEventHandler(AnyDataReader r, RequestedIncompatibleQosStatus s);
    public delegate void SampleLostEventHandler(AnyDataReader r, SampleLostStatus s);
    public delegate void SampleRejectedEventHandler(AnyDataReader r, SampleRejectedStatus s);
    public abstract class AnyDataReader : Entity
    {
        public event DataAvailableEventHandler? DataAvailable;
        public event SubscriptionMatchedEventHandler? SubscriptionMatched;
        public event RequestedDeadlineMissedEventHandler? RequestedDeadlineMissed;
        public event RequestedIncompatibleQosEventHandler? RequestedIncompatibleQos;
        public event SampleLostEventHandler? SampleLost;
        public event SampleRejectedEventHandler? SampleRejected;
        public Selector<object> SelectUntyped() => new();
        public LoanedSamples<object> TakeUntyped() => new();
        public QueryCondition CreateQueryCondition(Query query, DataState state) => new();
        public ReadCondition CreateReadCondition(DataState state) => new();
    }
    public class DataReader<T> : AnyDataReader
    {
        public DataReaderQos Qos { get; set; } = null!;
        public Rti.Dds.Topics.ITopicDescription TopicDescription => null!;
        public Selector<T> Select() => new();
    }
    public class Subscriber : Entity
    {
        public SubscriberQos Qos { get; set; } = null!;
        public Rti.Dds.Domain.DomainParticipant DomainParticipant => null!;
        public DataReader<T>? LookupDataReader<T>(string topicName) => null;
        public DataReader<T> CreateDataReader<T>(Rti.Dds.Topics.Topic<T> topic, DataReaderQos qos) => null!;
        public DataReader<T> CreateDataReader<T>(Rti.Dds.Topics.ContentFilteredTopic<T> topic, DataReaderQos qos) => null!;
        public AnyDataReader CreateDataReader(Rti.Dds.Topics.ITopicDescription topic) => null!;
        public void DisposeContainedEntities() { }
        public void NotifyDataReaders() { }
        public void BeginAccess() { }
        public void EndAccess() { }
    }
}

namespace Rti.Dds.Dynamic { internal static class _NsAnchor { } }
namespace Rti.Types
{
    public class Sequence<T> : List<T>, Omg.Types.ISequence<T> { }
}
namespace Rti.Types.Dynamic { internal static class _NsAnchor { } }
namespace Rti.DataTypeSerialization.Meta { public enum TypeCode { } }
namespace Omg.Dds.Core
{
    public class DdsException : Exception
    {
        public DdsException(string message) : base(message) { }
        public DdsException(string message, Exception inner) : base(message, inner) { }
    }
}
namespace Omg.Dds.Subscription { internal static class _NsAnchor { } }
namespace Omg.Types
{
    public interface ISequence<T> : IList<T> { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class BoundAttribute : Attribute { public BoundAttribute(int value) { Value = value; } public int Value { get; } }
}
