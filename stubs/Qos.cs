// STAND-IN for the RTI Connext DDS .NET API: signatures from the call sites in src, to be given working behaviour.
#nullable enable
namespace Rti.Dds.Core
{
    public class QosProvider
    {
        public static QosProvider Default { get; } = new QosProvider("", "");
        public QosProvider(string uri, string profile) { }
        public QosProvider(Rti.Dds.Core.Policy.Profile profile) { }
        public void ReloadProfiles() { }
        public void UnloadProfiles() { }
        public IEnumerable<string> GetQosProfileLibraries() => Array.Empty<string>();
        public IEnumerable<string> GetQosProfiles(string library) => Array.Empty<string>();
        public IEnumerable<string> GetQosProfiles() => Array.Empty<string>();
        public Rti.Dds.Domain.DomainParticipantQos GetDomainParticipantQos() => null!;
        public Rti.Dds.Domain.DomainParticipantQos GetDomainParticipantQos(string profile) => null!;
        public Rti.Dds.Topics.TopicQos GetTopicQos() => null!;
        public Rti.Dds.Topics.TopicQos GetTopicQos(string profile) => null!;
        public Rti.Dds.Topics.TopicQos GetTopicQosWithTopicName(string profile, string topicName) => null!;
        public Rti.Dds.Topics.TopicQos GetTopicQosWithTopicName(string topicName) => null!;
        public Rti.Dds.Publication.PublisherQos GetPublisherQos() => null!;
        public Rti.Dds.Publication.PublisherQos GetPublisherQos(string profile) => null!;
        public Rti.Dds.Subscription.SubscriberQos GetSubscriberQos() => null!;
        public Rti.Dds.Subscription.SubscriberQos GetSubscriberQos(string profile) => null!;
        public Rti.Dds.Subscription.DataReaderQos GetDataReaderQos() => null!;
        public Rti.Dds.Subscription.DataReaderQos GetDataReaderQos(string profile) => null!;
        public Rti.Dds.Subscription.DataReaderQos GetDataReaderQosWithTopicName(string profile, string topicName) => null!;
        public Rti.Dds.Subscription.DataReaderQos GetDataReaderQosWithTopicName(string topicName) => null!;
        public Rti.Dds.Publication.DataWriterQos GetDataWriterQos() => null!;
        public Rti.Dds.Publication.DataWriterQos GetDataWriterQos(string profile) => null!;
        public Rti.Dds.Publication.DataWriterQos GetDataWriterQosWithTopicName(string profile, string topicName) => null!;
        public Rti.Dds.Publication.DataWriterQos GetDataWriterQosWithTopicName(string topicName) => null!;
    }
}

namespace Rti.Dds.Core.Policy
{
    public sealed class EntityFactory
    {
        public bool AutoEnableCreatedEntities => true;
        public static EntityFactory Default => new();
        public static EntityFactory AutoEnable => new();
        public EntityFactory WithAutoEnableCreatedEntities(bool on) => this;
    }
    public enum PresentationAccessScopeKind { Instance, Topic, Group, HighestOffered }
    public sealed class Profile
    {
        public static Profile Default => new();
        public Profile With(Action<ProfileBuilder> build) => this;
    }
    public sealed class ProfileBuilder
    {
        public IList<string> UrlProfile { get; } = new List<string>();
        public bool IgnoreUserProfile { get; set; }
    }
    public sealed class EntityName { public string Name => ""; }
    public sealed class EntityNameBuilder { public string Name { get; set; } = ""; }
    public sealed class PresentationBuilder
    {
        public PresentationAccessScopeKind AccessScope { get; set; }
        public bool CoherentAccess { get; set; }
        public bool OrderedAccess { get; set; }
    }
}

namespace Rti.Dds.Domain
{
    using Rti.Dds.Core.Policy;
    public sealed class DomainParticipantQos : IEquatable<DomainParticipantQos> { public EntityFactory EntityFactory => EntityFactory.Default; public bool Equals(DomainParticipantQos? o) => true; }
    public sealed class DomainParticipantFactoryQos { public EntityFactory EntityFactory => EntityFactory.Default; public DomainParticipantFactoryQos WithEntityFactory(EntityFactory f) => this; }
}

namespace Rti.Dds.Topics
{
    public sealed class TopicQos : IEquatable<TopicQos> { public bool Equals(TopicQos? o) => true; }
}

namespace Rti.Dds.Publication
{
    using Rti.Dds.Core.Policy;
    public sealed class DataWriterQos : IEquatable<DataWriterQos> { public bool Equals(DataWriterQos? o) => true; }
    public sealed class PublisherQos : IEquatable<PublisherQos>
    {
        public static PublisherQos Default => new();
        public EntityFactory EntityFactory => EntityFactory.Default;
        public EntityName PublisherName => new();
        public PublisherQos WithEntityFactory(EntityFactory f) => this;
        public PublisherQos WithPublisherName(Action<EntityNameBuilder> b) => this;
        public PublisherQos WithPresentation(Action<PresentationBuilder> b) => this;
        public bool Equals(PublisherQos? o) => true;
    }
}

namespace Rti.Dds.Subscription
{
    using Rti.Dds.Core.Policy;
    public sealed class DataReaderQos : IEquatable<DataReaderQos> { public bool Equals(DataReaderQos? o) => true; }
    public sealed class SubscriberQos : IEquatable<SubscriberQos>
    {
        public static SubscriberQos Default => new();
        public EntityFactory EntityFactory => EntityFactory.Default;
        public EntityName SubscriberName => new();
        public SubscriberQos WithEntityFactory(EntityFactory f) => this;
        public SubscriberQos WithSubscriberName(Action<EntityNameBuilder> b) => this;
        public SubscriberQos WithPresentation(Action<PresentationBuilder> b) => this;
        public bool Equals(SubscriberQos? o) => true;
    }
}
