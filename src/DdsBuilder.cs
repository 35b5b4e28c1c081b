using System;
using System.Collections.Concurrent;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 빌더 구현 클래스로, 도메인 참가자 설정을 제공합니다.
/// </summary>
public class DDSBuilder : IDdsBuilder
{
    private readonly object _lock = new();

    private volatile int _domainID;
    private volatile string _profile = "";

    /// <summary>
    /// ConcurrentBag does not keep insertion order, so entities of the same kind may be built in
    /// any order.
    /// </summary>
    private readonly ConcurrentBag<DdsObject> topicActions = new();
    private readonly ConcurrentBag<DdsObject> publisherActions = new();
    private readonly ConcurrentBag<DdsObject> subscriberActions = new();
    private readonly ConcurrentBag<DdsObject> writerActions = new();
    private readonly ConcurrentBag<DdsObject> readerActions = new();

    private Action<DomainParticipantInstance>? initializer;

    /// <summary>
    /// 새로운 DDS 빌더 인스턴스를 생성합니다.
    /// </summary>
    /// <returns>DDS 빌더 인스턴스</returns>
    public static IDdsBuilder Create()
    {
        return new DDSBuilder();
    }

    /// <summary>
    /// DDS 도메인 ID를 설정합니다.
    /// </summary>
    /// <param name="domain">도메인 ID</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithDomain(int domain)
    {
        // These locks do not cover Build, which reads _domainID, _profile and initializer without
        // locking.
        lock (_lock)
        {
            _domainID = domain;
        }

        return this;
    }

    /// <summary>
    /// DDS 프로필을 설정합니다.
    /// </summary>
    /// <param name="profile">프로필 이름</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithProfile(string profile)
    {
        lock (_lock)
        {
            _profile = profile;
        }

        return this;
    }

    /// <summary>
    /// 토픽을 설정합니다.
    /// </summary>
    /// <param name="topics">토픽 목록</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithTopics(params DdsTopic[] topics)
    {
        foreach (var topic in topics)
        {
            topicActions.Add(topic);
        }

        return this;
    }

    /// <summary>
    /// Data Writer를 설정합니다.
    /// </summary>
    /// <param name="writers">Writer 목록</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithDataWriters(params DdsWriter[] writers)
    {
        foreach (var writer in writers)
        {
            writerActions.Add(writer);
        }
        
        return this;
    }

    /// <summary>
    /// Data Reader를 설정합니다.
    /// </summary>
    /// <param name="readers">Reader 목록</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithDataReaders(params DdsReader[] readers)
    {
        foreach (var reader in readers)
        {
            readerActions.Add(reader);
        }

        return this;
    }

    /// <summary>
    /// Publisher를 설정합니다.
    /// </summary>
    /// <param name="publishers">Publisher 목록</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithPublishers(params DdsPublisher[] publishers)
    {
        foreach (var publisher in publishers)
        {
            publisherActions.Add(publisher);
        }

        return this;
    }

    /// <summary>
    /// Subscriber를 설정합니다.
    /// </summary>
    /// <param name="subscribers">Subscriber 목록</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithSubscribers(params DdsSubscriber[] subscribers)
    {
        foreach (var subscriber in subscribers)
        {
            subscriberActions.Add(subscriber);
        }
        return this;
    }

    /// <summary>
    /// 도메인 참가자 초기화 함수를 설정합니다.
    /// </summary>
    /// <param name="initialize">초기화 액션</param>
    /// <returns>빌더 인스턴스</returns>
    public IDdsBuilder WithInitialize(Action<DomainParticipantInstance> initialize)
    {
        lock (_lock)
        {
            initializer = initialize;
        }

        return this;
    }

    /// <summary>
    /// DDS 트랜스포트를 빌드합니다.
    /// </summary>
    /// <returns>DDS 트랜스포트 인스턴스</returns>
    public DdsTransport Build()
    {
        // Build() creates the participant and owns it, and disposes it if building fails.
        // Build(participant) only borrows the participant.
        var domainParticipant = DomainParticipantInstance.Create(_domainID, _profile);

        try
        {
            return Build(domainParticipant, ownsInstance: true);
        }
        catch
        {
            // 빌드가 실패하면 여기서 생성한 도메인 참가자를 직접 dispose
            domainParticipant.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 기존 도메인 참가자를 사용하여 DDS 트랜스포트를 빌드합니다.
    /// </summary>
    /// <param name="domainParticipant">기존 도메인 참가자</param>
    /// <returns>DDS 트랜스포트 인스턴스</returns>
    public DdsTransport Build(DomainParticipantInstance domainParticipant)
    {
        return Build(domainParticipant, ownsInstance: false);
    }

    /// <summary>
    /// Build order matters. Publishers and subscribers come first, then topics, then writers and
    /// readers that depend on them. The initializer runs last, when all entities exist.
    /// </summary>
    private DdsTransport Build(DomainParticipantInstance domainParticipant, bool ownsInstance)
    {
        foreach (var entity in publisherActions)
        {
            entity.Build(domainParticipant);
        }

        foreach (var entity in subscriberActions)
        {
            entity.Build(domainParticipant);
        }

        foreach (var entity in topicActions)
        {
            entity.Build(domainParticipant);
        }

        foreach (var entity in writerActions)
        {
            entity.Build(domainParticipant);
        }

        foreach (var entity in readerActions)
        {
            entity.Build(domainParticipant);
        }

        initializer?.Invoke(domainParticipant);

        // ownsInstance tells the transport whether it should dispose the participant.
        return new DdsTransport(domainParticipant, ownsInstance);
    }
}

/// <summary>
/// Factory class for creating DDS entities with specific configurations
/// </summary>
public static class DDSFactory
{
    /// <summary>
    /// Creates a Publisher configuration
    /// </summary>
    /// <param name="name">Publisher name</param>
    /// <param name="profile">QoS profile to use</param>
    public static DdsPublisher Publisher(string name, string profile = "") => new DdsPublisher { Name = name, Profile = profile };

    /// <summary>
    /// Creates a Subscriber configuration
    /// </summary>
    /// <param name="name">Subscriber name</param>
    /// <param name="profile">QoS profile to use</param>
    public static DdsSubscriber Subscriber(string name, string profile = "") => new DdsSubscriber { Name = name, Profile = profile };

    /// <summary>
    /// Creates a Topic configuration
    /// </summary>
    /// <typeparam name="T">Type of message for the topic</typeparam>
    /// <param name="topicName">Name of the topic</param>
    /// <param name="typeName">Type name of the topic (optional, defaults to type name of T)</param>
    /// <param name="name">Instance name (optional)</param>
    /// <param name="profile">QoS profile to use (optional)</param>
    public static DdsTopic Topic<T>(string topicName = "", string typeName = "", string name = "", string profile = "")
        where T : class, IEquatable<T>, new() => new DdsTopic<T> { TopicName = topicName, TypeName = typeName, Name = name, Profile = profile };

    /// <summary>
    /// Creates a Topic configuration
    /// </summary>
    /// <param name="topicType">Type of message for the topic</param>
    /// <param name="topicName">Name of the topic</param>
    /// <param name="typeName">Type name of the topic (optional, defaults to type name of topicType)</param>
    /// <param name="name">Instance name (optional)</param>
    /// <param name="profile">QoS profile to use (optional)</param>
    public static DdsTopic Topic(Type topicType, string topicName = "", string typeName = "", string name = "", string profile = "")
        => (DdsTopic)UnTypedTopic.Create(topicType, topicName, typeName, name, profile);

    /// <summary>
    /// Creates a DataReader configuration
    /// </summary>
    /// <typeparam name="T">Type of message for the reader</typeparam>
    /// <param name="topicName">Name of the topic</param>
    /// <param name="typeName">Type name of the topic (optional, defaults to type name of T)</param>
    /// <param name="name">Instance name (optional)</param>
    /// <param name="profile">QoS profile to use (optional)</param>
    /// <param name="subscriberName">Name of the subscriber (optional, defaults to "DefaultSubscriber")</param>
    public static DdsReader DataReader<T>(string topicName = "", string typeName = "", string name = "", string profile = "", string subscriberName = "DefaultSubscriber")
        where T : class, IEquatable<T>, new() => new DdsReader<T> { TopicName = topicName, TypeName = typeName, Name = name, Profile = profile, SubscriberName = subscriberName };

    /// <summary>
    /// Creates a DataReader configuration
    /// </summary>
    /// <param name="topicType">Type of message for the reader</param>
    /// <param name="topicName">Name of the topic</param>
    /// <param name="typeName">Type name of the topic (optional, defaults to type name of topicType)</param>
    /// <param name="name">Instance name (optional)</param>
    /// <param name="profile">QoS profile to use (optional)</param>
    /// <param name="subscriberName">Name of the subscriber (optional, defaults to "DefaultSubscriber")</param>
    public static DdsReader DataReader(Type topicType, string topicName = "", string typeName = "", string name = "", string profile = "", string subscriberName = "DefaultSubscriber")
        => (DdsReader)UnTypedReader.Create(topicType, topicName, typeName, name, profile, subscriberName);

    /// <summary>
    /// Creates a DataWriter configuration
    /// </summary>
    /// <typeparam name="T">Type of message for the writer</typeparam>
    /// <param name="topicName">Name of the topic</param>
    /// <param name="typeName">Type name of the topic (optional, defaults to type name of T)</param>
    /// <param name="name">Instance name (optional)</param>
    /// <param name="profile">QoS profile to use (optional)</param>
    /// <param name="publisherName">Name of the publisher (optional, defaults to "DefaultPublisher")</param>
    public static DdsWriter DataWriter<T>(string topicName = "", string typeName = "", string name = "", string profile = "", string publisherName = "DefaultPublisher")
        where T : class, IEquatable<T>, new() => new DdsWriter<T> { TopicName = topicName, TypeName = typeName, Name = name, Profile = profile, PublisherName = publisherName };

    /// <summary>
    /// Creates a DataWriter configuration
    /// </summary>
    /// <param name="topicType">Type of message for the writer</param>
    /// <param name="topicName">Name of the topic</param>
    /// <param name="typeName">Type name of the topic (optional, defaults to type name of topicType)</param>
    /// <param name="name">Instance name (optional)</param>
    /// <param name="profile">QoS profile to use (optional)</param>
    /// <param name="publisherName">Name of the publisher (optional, defaults to "DefaultPublisher")</param>
    public static DdsWriter DataWriter(Type topicType, string topicName = "", string typeName = "", string name = "", string profile = "", string publisherName = "DefaultPublisher")
        => (DdsWriter)UnTypedWriter.Create(topicType, topicName, typeName, name, profile, publisherName);
}
