using System;
using Rti.Dds.Core;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 인스턴스의 기본 구성
/// </summary>
/// <typeparam name="TInstance">DDS 인스턴스 타입</typeparam>
/// <typeparam name="TEntity">엔티티 타입</typeparam>
/// <typeparam name="TQos">QoS 타입</typeparam>
internal abstract record BaseConfiguration<TInstance, TEntity, TQos>
    : IEquatable<BaseConfiguration<TInstance, TEntity, TQos>>
    where TInstance : BaseConfiguration<TInstance, TEntity, TQos>
{
    /// <summary>
    /// QoS 프로필에 따른 QoS 객체를 얻는 델리게이트
    /// </summary>
    protected abstract Func<string, TQos> QosResolver { get; init; }

    /// <summary>
    /// 엔터티 생성 후 활성화 전에 실행되는 액션
    /// </summary>
    private readonly Action<TEntity> _preEnabled;

    /// <summary>
    /// QoS 프로필 이름
    /// </summary>
    private readonly string _profile;

    /// <summary>
    /// 조회 엔터티(LookupEntity)를 사용하는지 여부
    /// </summary>
    private readonly bool _useLookupEntity;

    /// <summary>
    /// Defaults give a no-op pre-enable action and an empty profile name, so neither is null unless
    /// set later.
    /// </summary>
    protected BaseConfiguration()
    {
        _preEnabled = _ => { };
        _profile = "";
    }

    /// <summary>
    /// QoS 프로필에 따른 QoS 객체를 얻는 델리게이트
    /// </summary>
    public TQos Qos
    {
        // Resolved anew on every read, so each access may produce a separate QoS object; a null
        // result throws.
        get =>
            QosResolver.Invoke(Profile)
            ?? throw new InvalidOperationException(
                $"프로필에 대한 QoS를 가져오지 못했습니다: {Profile}"
            );
    }

    /// <summary>
    /// 엔터티 생성 후 활성화 전에 실행되는 액션
    /// </summary>
    public Action<TEntity> PreEnabled
    {
        get => _preEnabled;
        init => _preEnabled = value;
    }

    /// <summary>
    /// QoS 프로필 이름
    /// </summary>
    public string Profile
    {
        get => _profile;
        init => _profile = value;
    }

    /// <summary>
    /// 조회 엔터티(LookupEntity)를 사용하는지 여부
    /// </summary>
    public bool UseLookupEntity
    {
        get => _useLookupEntity;
        init => _useLookupEntity = value;
    }

    /// <summary>
    /// QoS 프로필을 설정합니다.
    /// </summary>
    /// <param name="profile">설정할 QoS 프로필 이름</param>
    /// <returns>설정이 적용된 새로운 구성 객체</returns>
    public virtual TInstance WithProfile(string profile)
    {
        // The cast holds because TInstance is the concrete record itself, and "with" copies the
        // runtime type.
        return (TInstance)(this with
        {
            Profile = profile,
        });
    }

    /// <summary>
    /// 참가자 생성 후 활성화 전에 실행될 작업을 설정합니다.
    /// </summary>
    /// <param name="action">실행할 액션</param>
    /// <returns>설정이 적용된 새로운 참가자 구성 객체</returns>
    public virtual TInstance WithPreEnable(Action<TEntity> action)
    {
        // Replaces the action rather than chaining it onto the existing one.
        return (TInstance)(this with
        {
            PreEnabled = action,
        });
    }

    /// <summary>
    /// Lookup 엔터티 사용 여부를 설정합니다.
    /// </summary>
    /// <param name="useLookupEntity">Lookup 엔터티를 사용할지 여부</param>
    /// <returns>설정이 적용된 새로운 구성 객체</returns>
    public TInstance WithLookup(bool useLookupEntity = true)
    {
        // Calling with no argument turns lookup on.
        return (TInstance)(this with
        {
            UseLookupEntity = useLookupEntity,
        });
    }
}

/// <summary>
/// DDS 참가자 구성을 위한 클래스
/// </summary>
internal sealed record ParticipantConfiguration
    : BaseConfiguration<
        ParticipantConfiguration,
        Rti.Dds.Domain.DomainParticipant,
        Rti.Dds.Domain.DomainParticipantQos
    >
{
    /// <summary>
    /// DDS 도메인 ID
    /// </summary>
    public readonly int DomainId;

    /// <summary>
    /// 참가자 이름
    /// </summary>
    public readonly string ParticipantName;

    /// <summary>
    /// 참가자의 기본 발행자 구성
    /// </summary>
    private readonly PublisherConfiguration _defaultPublisherConfiguration;

    /// <summary>
    /// 참가자의 기본 구독자 구성
    /// </summary>
    private readonly SubscriberConfiguration _defaultSubscriberConfiguration;

    /// <summary>
    /// 참가자 생성 후 활성화 전에 실행될 작업
    /// </summary>
    private readonly Action<Rti.Dds.Domain.DomainParticipant> _preAction;

    /// <summary>
    /// QoS 프로필에 따른 DomainParticipantQos를 얻는 델리게이트
    /// </summary>
    private readonly Func<string, Rti.Dds.Domain.DomainParticipantQos> _qosResolver;

    /// <summary>
    /// 참가자의 기본 발행자 구성
    /// </summary>
    public PublisherConfiguration DefaultPublisherConfiguration
    {
        get => _defaultPublisherConfiguration;
        init => _defaultPublisherConfiguration = value;
    }

    /// <summary>
    /// 참가자의 기본 구독자 구성
    /// </summary>
    public SubscriberConfiguration DefaultSubscriberConfiguration
    {
        get => _defaultSubscriberConfiguration;
        init => _defaultSubscriberConfiguration = value;
    }

    /// <summary>
    /// 참가자 생성 후 활성화 전에 실행될 작업
    /// </summary>
    public Action<Rti.Dds.Domain.DomainParticipant> PreAction
    {
        get => _preAction;
        init => _preAction = value;
    }

    /// <summary>
    /// QoS 프로필에 따른 DomainParticipantQos를 얻는 델리게이트
    /// </summary>
    protected override Func<string, Rti.Dds.Domain.DomainParticipantQos> QosResolver
    {
        get => _qosResolver;
        init => _qosResolver = value;
    }

    /// <summary>
    /// DDS 참가자 구성을 초기화합니다.
    /// </summary>
    /// <param name="domainId">DDS 도메인 ID</param>
    /// <param name="participantName">참가자 이름</param>
    public ParticipantConfiguration(int domainId = -1, string participantName = "")
    {
        // A domain ID of -1 by default matches InvalidDomainId on the instance classes.
        DomainId = domainId;
        ParticipantName = participantName;
        // The default resolver reads participant QoS from the named profile held in Profile.
        this.QosResolver = global::ElviLor.Enc.Net.QosResolver.GetDomainParticipantQos;
    }

    /// <summary>
    /// 특정 DomainParticipantQos를 직접 설정합니다.
    /// </summary>
    /// <param name="qos">사용할 DomainParticipantQos</param>
    /// <returns>설정이 적용된 새로운 참가자 구성 객체</returns>
    public ParticipantConfiguration WithQos(Rti.Dds.Domain.DomainParticipantQos qos)
    {
        // Clears Profile and pins the resolver to the given QoS, so the Qos property returns it
        // whatever profile is set later.
        return this with { Profile = "", QosResolver = (_) => qos };
    }

    /// <summary>
    /// 참가자의 기본 발행자 구성을 설정합니다.
    /// </summary>
    /// <param name="publisherConfiguration">발행자 구성</param>
    /// <returns>설정이 적용된 새로운 참가자 구성 객체</returns>
    public ParticipantConfiguration WithPublisherConfiguration(
        PublisherConfiguration publisherConfiguration
    )
    {
        // Replaces the whole default publisher configuration; its fields are not merged.
        return this with { DefaultPublisherConfiguration = publisherConfiguration };
    }

    /// <summary>
    /// 참가자의 기본 구독자 구성을 설정합니다.
    /// </summary>
    /// <param name="subscriberConfiguration">구독자 구성</param>
    /// <returns>설정이 적용된 새로운 참가자 구성 객체</returns>
    public ParticipantConfiguration WithSubscriberConfiguration(
        SubscriberConfiguration subscriberConfiguration
    )
    {
        return this with { DefaultSubscriberConfiguration = subscriberConfiguration };
    }

    /// <summary>
    /// 참가자 생성 후 활성화 전에 실행될 작업을 설정합니다.
    /// </summary>
    /// <param name="preAction">실행할 작업</param>
    /// <returns>설정이 적용된 새로운 참가자 구성 객체</returns>
    public ParticipantConfiguration WithPreAction(Action<Rti.Dds.Domain.DomainParticipant> preAction)
    {
        // PreAction is separate from the inherited PreEnabled, and setting one leaves the other
        // unchanged.
        return this with { PreAction = preAction };
    }
}

/// <summary>
/// DDS 구독자 구성을 위한 클래스
/// </summary>
internal sealed record SubscriberConfiguration
    : BaseConfiguration<
        SubscriberConfiguration,
        Rti.Dds.Subscription.Subscriber,
        Rti.Dds.Subscription.SubscriberQos
    >
{
    public readonly string SubscriberName;

    /// <summary>
    /// QoS 프로필에 따른 SubscriberQos를 얻는 델리게이트
    /// </summary>
    private readonly Func<string, Rti.Dds.Subscription.SubscriberQos> _qosResolver;

    /// <summary>
    /// QoS 프로필에 따른 SubscriberQos를 얻는 델리게이트
    /// </summary>
    protected override Func<string, Rti.Dds.Subscription.SubscriberQos> QosResolver
    {
        get => _qosResolver;
        init => _qosResolver = value;
    }

    /// <summary>
    /// DDS 구독자 구성을 초기화합니다.
    /// </summary>
    /// <param name="subscriberName">구독자 이름</param>
    public SubscriberConfiguration(string subscriberName = "")
    {
        // Null or empty names fall back to "DefaultSubscriber", so SubscriberName is never empty.
        SubscriberName = string.IsNullOrEmpty(subscriberName)
            ? "DefaultSubscriber"
            : subscriberName;
        this.QosResolver = global::ElviLor.Enc.Net.QosResolver.GetSubscriberQos;
    }

    /// <summary>
    /// 특정 SubscriberQos를 직접 설정합니다.
    /// </summary>
    /// <param name="qos">사용할 SubscriberQos</param>
    /// <returns>설정이 적용된 새로운 sub 구성 객체</returns>
    public SubscriberConfiguration WithQos(Rti.Dds.Subscription.SubscriberQos qos)
    {
        return this with { Profile = "", QosResolver = (_) => qos };
    }
}

/// <summary>
/// DDS 발행자 구성을 위한 클래스
/// </summary>
internal sealed record PublisherConfiguration
    : BaseConfiguration<
        PublisherConfiguration,
        Rti.Dds.Publication.Publisher,
        Rti.Dds.Publication.PublisherQos
    >
{
    public readonly string PublisherName;

    /// <summary>
    /// QoS 프로필에 따른 PublisherQos를 얻는 델리게이트
    /// </summary>
    private readonly Func<string, Rti.Dds.Publication.PublisherQos> _qosResolver;

    /// <summary>
    /// QoS 프로필에 따른 PublisherQos를 얻는 델리게이트
    /// </summary>
    protected override Func<string, Rti.Dds.Publication.PublisherQos> QosResolver
    {
        get => _qosResolver;
        init => _qosResolver = value;
    }

    /// <summary>
    /// DDS 발행자 구성을 초기화합니다.
    /// </summary>
    /// <param name="publisherName">발행자 이름</param>
    public PublisherConfiguration(string publisherName = "")
    {
        // Null or empty names fall back to "DefaultPublisher".
        PublisherName = string.IsNullOrEmpty(publisherName)
            ? "DefaultPublisher"
            : publisherName;
        this.QosResolver = global::ElviLor.Enc.Net.QosResolver.GetPublisherQos;
    }

    /// <summary>
    /// 특정 PublisherQos를 직접 설정합니다.
    /// </summary>
    /// <param name="qos">사용할 PublisherQos</param>
    /// <returns>설정이 적용된 새로운 pub 구성 객체</returns>
    public PublisherConfiguration WithQos(Rti.Dds.Publication.PublisherQos qos)
    {
        return this with { Profile = "", QosResolver = (_) => qos };
    }
}

/// <summary>
/// DDS 토픽 구성을 위한 클래스
/// </summary>
internal sealed record TopicConfiguration
    : BaseConfiguration<TopicConfiguration, Rti.Dds.Topics.IAnyTopic, Rti.Dds.Topics.TopicQos>
{
    /// <summary>
    /// 토픽 키
    /// </summary>
    private readonly TopicKey _topicKey;

    /// <summary>
    /// QoS 프로필에 따른 TopicQos를 얻는 델리게이트
    /// </summary>
    private readonly Func<string, Rti.Dds.Topics.TopicQos> _qosResolver;

    /// <summary>
    /// 토픽 키
    /// </summary>
    public TopicKey TopicKey => _topicKey;

    /// <summary>
    /// 토픽 이름 (키에서 추출)
    /// </summary>
    public string TopicName => TopicKey.TopicName;

    /// <summary>
    /// 토픽 타입 이름 (키에서 추출)
    /// </summary>
    public string TypeName => TopicKey.TypeName;

    /// <summary>
    /// QoS 프로필에 따른 TopicQos를 얻는 델리게이트
    /// </summary>
    protected override Func<string, Rti.Dds.Topics.TopicQos> QosResolver
    {
        get => _qosResolver;
        init => _qosResolver = value;
    }

    /// <summary>
    /// DDS 토픽 구성을 초기화합니다.
    /// </summary>
    /// <param name="key">토픽 키</param>
    public TopicConfiguration(TopicKey key)
    {
        // The key is required because TopicName and TypeName read from it.
        _topicKey = key ?? throw new ArgumentNullException(nameof(key));
        // The lambda reads TopicName from the record used at call time, and a "with" copy keeps
        // the same key, so every copy resolves per topic.
        this.QosResolver = (profile) => global::ElviLor.Enc.Net.QosResolver.GetTopicQos(TopicName, profile);
    }

    /// <summary>
    /// 특정 TopicQos를 직접 설정합니다.
    /// </summary>
    /// <param name="qos">사용할 TopicQos</param>
    /// <returns>설정이 적용된 새로운 토픽 구성 객체</returns>
    public TopicConfiguration WithQos(Rti.Dds.Topics.TopicQos qos)
    {
        // Replaces the per-topic resolver, so the topic name no longer affects the returned QoS.
        return this with { Profile = "", QosResolver = (_) => qos };
    }
}
