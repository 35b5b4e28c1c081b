/*
 * Declares provider contracts for DDS entities. A covariant wrapper exposes an entity with enable
 * and lock operations. Participant, publisher and subscriber providers keep concurrent
 * dictionaries keyed by name or TopicKey. Each provider pairs nullable Lookup methods with Create,
 * Get or GetOrCreate methods that return non-null instances. The participant and publisher
 * providers are internal, while the subscriber provider is public.
 */
using System;
using Rti.Dds.Core;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;


namespace ElviLor.Enc.Net;

/// <summary>
/// The out modifier lets a provider of a derived entity type be used where a provider of a base
/// Entity type is expected.
/// </summary>
public interface IDdsEntityProvider<out TEntity> where TEntity : Entity
{
    TEntity Entity { get; }

    bool Enabled { get; }

    void Enable();

    EntityLock Lock();
}

public interface IDdsInstance : IDisposable
{
    bool IsLookupEntity { get; }

}

internal interface IDomainParticipantProvider : IDdsProvider
{
    DomainParticipantInstance Participant { get; }

    int DomainId { get; }

    uint AppId { get; }

    System.Collections.Concurrent.ConcurrentDictionary<TopicKey, IDdsInstance> Topics { get; }

    System.Collections.Concurrent.ConcurrentDictionary<string, PublisherInstance> Publishers { get; }

    System.Collections.Concurrent.ConcurrentDictionary<string, SubscriberInstance> Subscribers { get; }

    /// <summary>
    /// Unlike the other lookups, this one returns a non-nullable description.
    /// </summary>
    ITopicDescription LookupTopicDescription(
        string topicName);

    IAnyTopic? LookupTopic(
        string topicName);

    Topic<T>? LookupTopic<T>(
        string topicName);

    Publisher? LookupPublisher(
        string publisherName);

    Subscriber? LookupSubscriber(
        string subscriberName);

    /// <summary>
    /// The generic overload requires T to implement IEquatable&lt;T&gt;, while the non-generic
    /// overload returns the untyped ITopic.
    /// </summary>
    TopicInstance<T> GetOrCreateTopic<T>(
        TopicConfiguration config) where T : IEquatable<T>;

    ITopic GetOrCreateTopic(
        TopicConfiguration config);
}

internal interface IPublisherProvider : IDdsProvider
{
    public PublisherInstance Publisher { get; }

    public int DomainId { get; }

    public string PublisherName { get; }

    System.Collections.Concurrent.ConcurrentDictionary<TopicKey, IDataWriter> DataWriters { get; }

    DataWriter<T>? LookupDataWriter<T>(
        TopicKey key)
        where T : IEquatable<T>;

    AnyDataWriter? LookupDataWriter(
        TopicKey key);

    DataWriter<T> CreateDataWriter<T>(
        TopicKey key,
        DataWriterQos qos)
        where T : IEquatable<T>;

    TopicInstance<T> GetTopic<T>(
        TopicKey key) where T : IEquatable<T>;

    ITopic GetTopic(TopicKey key);
}

public interface ISubscriberProvider : IDdsProvider
{
    SubscriberInstance Subscriber { get; }

    int DomainId { get; }

    string SubscriberName { get; }

    System.Collections.Concurrent.ConcurrentDictionary<TopicKey, IDataReader> DataReaders { get; }

    DataReader<T>? LookupDataReader<T>(
        TopicKey key)
        where T : IEquatable<T>;

    DataReader<T> CreateDataReader<T>(
        TopicKey key,
        DataReaderQos qos)
        where T : IEquatable<T>;

    /// <summary>
    /// This overload takes a topic description directly instead of a TopicKey.
    /// </summary>
    DataReader<T> CreateDataReader<T>(
        ITopicDescription topic,
        DataReaderQos qos)
        where T : IEquatable<T>;

    TopicInstance<T> GetTopic<T>(
        TopicKey key) where T : IEquatable<T>;
}
