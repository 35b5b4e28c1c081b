using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using Microsoft.Extensions.Logging;
using Rti.Dds.Core;
using Rti.Dds.Core.Policy;
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;

namespace ElviLor.Enc.Net;

/// <summary>
/// DomainParticipant 인스턴스 관리 클래스
/// </summary>
public class DomainParticipantInstance : DdsInstance<
    int
    , DomainParticipant,
    DomainParticipantQos
>
  , IDomainParticipantProvider
{
  /// <summary>
  /// 팩토리 QoS 변경을 위한 전용 잠금 객체
  /// </summary>
  private static readonly object _factoryQosLock = new object();

  /// <summary>
  /// DomainParticipant 생성을 위한 팩토리 인스턴스
  /// </summary>
  internal static readonly DomainParticipantFactory _factory = DomainParticipantFactory.Instance;

  /// <summary>
  /// 토픽 컨테이너
  /// </summary>
  private readonly ConcurrentDictionary<TopicKey, IDdsInstance> _topics;

  /// <summary>
  /// 퍼블리셔 컨테이너
  /// </summary>
  private readonly ConcurrentDictionary<string, PublisherInstance> _publishers;

  /// <summary>
  /// 서브스크라이버 컨테이너
  /// </summary>
  private readonly ConcurrentDictionary<string, SubscriberInstance> _subscribers;

  /// <summary>
  /// 리소스 생성 잠금을 위한 전용 객체
  /// </summary>
  private readonly object _creationLock = new();



  /// <summary>
  /// DomainParticipant 내부 생성자
  /// </summary>
  /// <param name="config">구성 정보</param>
  /// <remarks>
  /// 직접 인스턴스화는 권장되지 않으며, 팩토리 메서드를 통해 생성하는 것이 좋습니다.
  /// </remarks>
  internal DomainParticipantInstance(
      ParticipantConfiguration config)
  {
    // With a domain ID of -1 the participant name labels the logger instead, e.g.
    // "DomainParticipant[5]" versus "DomainParticipant[MyName]".
    Logger = DdsInstance.CreateLogger($"DomainParticipant[{(config.DomainId == InvalidDomainId ? config.ParticipantName : (object)config.DomainId)}]");
    _topics = new ConcurrentDictionary<TopicKey, IDdsInstance>();
    _publishers = new ConcurrentDictionary<string, PublisherInstance>();
    _subscribers = new ConcurrentDictionary<string, SubscriberInstance>();

    // 기본 속성 설정
    Key = config.DomainId;

    // 기본 인프라 구성
    try
    {
      // 1. DomainParticipant 초기화 또는 조회
      InitializeParticipant(config);

      // 2. 디폴트 Publisher/Subscriber 초기화
      InitializeDefaultEndpoints(config);
    }
    catch
    {
      // Dispose on a partly built instance releases whatever was created before the failure, then
      // the original exception is rethrown unchanged.
      Dispose();
      throw;
    }
  }

  /// <summary>
  /// 도메인 ID와 Qos 정의 문자열로 DomainParticipant 인스턴스를 생성합니다.
  /// </summary>
  /// <param name="domainId">도메인 ID - <see cref="int"/></param>
  /// <param name="profile">Participant Qos 정의 문자열 - <see cref="string"/></param>
  /// <param name="publisherProfile">기본 Publisher Qos 정의 문자열 - <see cref="string"/></param>
  /// <param name="subscriberProfile">기본 Subscriber Qos 정의 문자열 - <see cref="string"/></param>
  /// <param name="preAction">활성화 전에 Participant에 수행할 작업</param>
  /// <returns>생성된 DomainParticipant 인스턴스</returns>
  public static DomainParticipantInstance Create(
    int domainId,
    string profile = "",
    string publisherProfile = "",
    string subscriberProfile = "",
    Action<DomainParticipant>? preAction = null)
  {
    // The participant name is empty here, so lookup, if enabled, can only succeed by domain ID.
    var participantConfig = new ParticipantConfiguration(domainId, "");

    var publisherConfig = new PublisherConfiguration("DefaultPublisher");
    if (!string.IsNullOrEmpty(publisherProfile))
    {
      publisherConfig = publisherConfig.WithProfile(publisherProfile);
    }

    var subscriberConfig = new SubscriberConfiguration("DefaultSubscriber");
    if (!string.IsNullOrEmpty(subscriberProfile))
    {
      subscriberConfig = subscriberConfig.WithProfile(subscriberProfile);
    }

    // The defaults are named "DefaultPublisher" and "DefaultSubscriber", the same names the public
    // GetOrCreate and Write overloads fall back to, so those calls reuse these defaults.
    return new DomainParticipantInstance(
      participantConfig
        .WithPublisherConfiguration(publisherConfig)
        .WithSubscriberConfiguration(subscriberConfig)
        .WithProfile(profile)
        .WithPreAction(preAction));
  }

  /// <summary>
  /// 도메인 ID와 QoS 객체로 DomainParticipant 인스턴스를 생성합니다.
  /// </summary>
  /// <param name="domainId">도메인 ID - <see cref="int"/></param>
  /// <param name="qos">Participant QoS - <see cref="DomainParticipantQos"/></param>
  /// <param name="publisherQos">기본 Publisher QoS - <see cref="PublisherQos"/></param>
  /// <param name="subscriberQos">기본 Subscriber QoS - <see cref="SubscriberQos"/></param>
  /// <returns>생성된 DomainParticipant 인스턴스</returns>
  public static DomainParticipantInstance CreateWithQos(
    int domainId,
    DomainParticipantQos qos,
    PublisherQos? publisherQos = null,
    SubscriberQos? subscriberQos = null)
  {
    var participantConfig = new ParticipantConfiguration(domainId, "");

    var publisherConfig = new PublisherConfiguration("DefaultPublisher");
    if (publisherQos is not null)
    {
      publisherConfig = publisherConfig.WithQos(publisherQos);
    }

    var subscriberConfig = new SubscriberConfiguration("DefaultSubscriber");
    if (subscriberQos is not null)
    {
      subscriberConfig = subscriberConfig.WithQos(subscriberQos);
    }

    return new DomainParticipantInstance(
      participantConfig
        .WithPublisherConfiguration(publisherConfig)
        .WithSubscriberConfiguration(subscriberConfig)
        .WithQos(qos));
  }

  /// <summary>
  /// 외부에서 지정한 애플리케이션 ID
  /// </summary>
  public uint AppId { get; set; }

  /// <summary>
  /// 도메인 ID
  /// </summary>
  public override int Key { get; init; }

  /// <summary>
  /// 도메인 ID
  /// </summary>
  int IDomainParticipantProvider.DomainId => this.Key;

  /// <inheritdoc cref="IDomainParticipantProvider.AppId"/>
  uint IDomainParticipantProvider.AppId => this.AppId;

  /// <inheritdoc cref="IDomainParticipantProvider.Participant"/>
  DomainParticipantInstance IDomainParticipantProvider.Participant => this;

  /// <inheritdoc cref="IDomainParticipantProvider.Topics"/>
  ConcurrentDictionary<TopicKey, IDdsInstance> IDomainParticipantProvider.Topics => _topics;

  /// <inheritdoc cref="IDomainParticipantProvider.Publishers"/>
  ConcurrentDictionary<string, PublisherInstance> IDomainParticipantProvider.Publishers => _publishers;

  /// <inheritdoc cref="IDomainParticipantProvider.Subscribers"/>
  ConcurrentDictionary<string, SubscriberInstance> IDomainParticipantProvider.Subscribers => _subscribers;

  /// <summary>
  /// References information about the <see cref="DomainParticipantQos"/>
  /// of the contained <see cref="DomainParticipant"/>.
  /// </summary>
  public override DomainParticipantQos Qos
  {
    get => Entity?.Qos;
    // Setting QoS needs a live participant, so it throws instead of silently doing nothing like
    // the getter and the forwarding methods.
    protected set => (Entity ?? throw new InvalidOperationException("DomainParticipant Entity is null. Cannot set Qos.")).Qos = value;
  }

  #region DomainParticipant methods

  #region Active methods

  /// <summary>
  /// <see cref="Domain.DomainParticipant.AssertLiveliness()">
  /// Entity.AssertLiveliness()" />
  /// </summary>
  /// <see cref="Domain.DomainParticipant.AssertLiveliness()" />
  public void AssertLiveliness()
  {
    Entity?.AssertLiveliness();
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.AddPeer(string)">
  /// Entity.AddPeer(string)" />
  /// </summary>
  /// <param name="peer">Peer descriptor string - <see cref="string"/></param>
  /// <see cref="Domain.DomainParticipant.AddPeer(string)" />
  public void AddPeer(string peer)
  {
    Entity?.AddPeer(peer);
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.RemovePeer(string)">
  /// Entity.RemovePeer(string)" />
  /// </summary>
  /// <param name="peer">Peer descriptor string - <see cref="string"/></param>
  /// <see cref="Domain.DomainParticipant.RemovePeer(string)" />
  public void RemovePeer(string peer)
  {
    Entity?.RemovePeer(peer);
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.IgnoreParticipant(in InstanceHandle)">
  /// Entity.IgnoreParticipant(in InstanceHandle)" />
  /// </summary>
  /// <param name="instance">Instance - <see cref="DomainParticipantInstance"/></param>
  /// <see cref="Domain.DomainParticipant.IgnoreParticipant(in InstanceHandle)" />
  public void IgnoreParticipant(DomainParticipantInstance instance)
  {
    if (instance == null) return;
    var handle = (InstanceHandle)instance;
    Entity?.IgnoreParticipant(in handle);
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.IgnorePublication(in InstanceHandle)">
  /// Entity.IgnorePublication(in InstanceHandle)" />
  /// </summary>
  /// <param name="instance">Instance - <see cref="PublisherInstance"/></param>
  /// <see cref="Domain.DomainParticipant.IgnorePublication(in InstanceHandle)" />
  public void IgnorePublication(PublisherInstance instance)
  {
    if (instance == null) return;
    var handle = (InstanceHandle)instance;
    Entity?.IgnorePublication(in handle);
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.IgnoreSubscription(in InstanceHandle)">
  /// Entity.IgnoreSubscription(in InstanceHandle)" />
  /// </summary>
  /// <param name="instance">Instance - <see cref="SubscriberInstance"/></param>
  /// <see cref="Domain.DomainParticipant.IgnoreSubscription(in InstanceHandle)" />
  public void IgnoreSubscription(SubscriberInstance instance)
  {
    if (instance == null) return;
    var handle = (InstanceHandle)instance;
    Entity?.IgnoreSubscription(in handle);
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.IgnoreTopic{T}(in InstanceHandle)">
  /// Entity.IgnoreTopic{T}(in InstanceHandle)" />
  /// </summary>
  /// <typeparam name="T">type of T - <see cref="T"/></typeparam>
  /// <param name="instance">Instance - <see cref="TopicInstance{T}"/></param>
  /// <see cref="Domain.DomainParticipant.IgnoreTopic(in InstanceHandle)" />
  public void IgnoreTopic<T>(TopicInstance<T> instance) where T : IEquatable<T>
  {
    if (instance == null) return;
    // Passes the underlying topic entity; a null entity is dropped by the IAnyTopic check in the
    // overload.
    IgnoreTopic(instance?.Entity);
  }

  /// <summary>
  /// <see cref="Domain.DomainParticipant.IgnoreTopic(in InstanceHandle)">
  /// Entity.IgnoreTopic(in InstanceHandle)" />
  /// </summary>
  /// <param name="instance">Topic entity - <see cref="Entity"/></param>
  /// <see cref="Domain.DomainParticipant.IgnoreTopic(in InstanceHandle)" />
  public void IgnoreTopic(Entity instance)
  {
    // Anything that is not a topic, including null, is ignored without error.
    if (instance is not IAnyTopic) return;
    var handle = instance.InstanceHandle;
    Entity?.IgnoreTopic(in handle);
  }

  /// <summary>
  /// Indicates whether a DomainParticipant contains a <see cref="Entity"/>.
  /// </summary>
  /// <param name="entity"><see cref="Entity"/></param>
  /// <returns></returns>
  public bool ContainsEntity(Entity entity)
  {
    if (entity == null) return false;

    InstanceHandle handle = entity.InstanceHandle;
    // Entity is not null-checked here, unlike the other forwarding methods, so calling this
    // without a participant throws.
    return Entity.ContainsEntity(in handle);
  }

  #endregion Active methods

  #endregion DomainParticipant methods

  #region DomainParticipantInstance private methods

  /// <summary>
  /// 팩토리로부터 DomainParticipant QoS 프로필을 가져옵니다.
  /// </summary>
  /// <param name="profile">Qos 정의 프로파일 명</param>
  /// <returns></returns>
  protected override DomainParticipantQos GetEntityQos(string profile)
  {
    return QosResolver.GetDomainParticipantQos(profile);
  }

  /// <summary>
  /// DomainParticipant 초기화 또는 조회
  /// </summary>
  /// <param name="config">구성 정보</param>
  private void InitializeParticipant(ParticipantConfiguration config)
  {
    if (!TryLookupExistingParticipant(config))
    {
      CreateNewParticipant(config);
    }

    // The token only disposes a participant this instance created; a looked-up participant is left
    // alive for whoever owns it.
    Token = Disposable.Create(() => { if (!IsLookupEntity) Entity?.Dispose(); });
  }

  /// <summary>
  /// 기존 DomainParticipant를 조회합니다.
  /// </summary>
  private bool TryLookupExistingParticipant(ParticipantConfiguration config)
  {
    // Lookup is tried first by domain ID, then by name; a domain ID of -1 skips the ID lookup, and
    // an empty name skips the name lookup.
    if (!config.UseLookupEntity) return false;

    // 도메인 ID로 조회
    if (config.DomainId != InvalidDomainId)
    {
      // Entity is assigned even when the lookup returns null, so a failed ID lookup leaves it null
      // before the name lookup or creation runs.
      Entity = _factory.LookupParticipant(config.DomainId);
      if (Entity is not null)
      {
        IsLookupEntity = true;
        return true;
      }
    }

    // 이름으로 조회
    if (!string.IsNullOrEmpty(config.ParticipantName))
    {
      Entity = _factory.LookupParticipant(config.ParticipantName);
      if (Entity is not null)
      {
        IsLookupEntity = true;
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// 새로운 DomainParticipant를 생성합니다.
  /// </summary>
  private void CreateNewParticipant(ParticipantConfiguration config)
  {
    try
    {
      // The factory QoS is process-wide, so the swap to disabled auto-enable, the create and the
      // restore must happen as one unit; without the lock a concurrent creation could read the
      // temporary QoS as its "original" and restore it permanently.
      lock (_factoryQosLock)
      {
        var factoryQos = _factory.Qos;
        try
        {
          // 엔터티 자동 활성화를 비활성화하는 팩토리 설정
          _factory.Qos = factoryQos.WithEntityFactory(
              EntityFactory.Default.WithAutoEnableCreatedEntities(on: false));

          // Created with auto-enable off so that PreAction can change settings that only take
          // effect before the participant is enabled.
          Entity = _factory.CreateParticipant(config.DomainId, config.Qos);
        }
        finally
        {
          // Restored in finally so a failed CreateParticipant never leaves auto-enable switched
          // off for every later entity the factory creates.
          _factory.Qos = factoryQos;  // 원래 팩토리 설정 복원
        }
      }

      // PreAction runs outside the factory lock and before Enable, so it sees a disabled
      // participant; an exception from it or from Enable lands in the catch below.
      config.PreAction?.Invoke(Entity);
      Entity.Enable();
      IsLookupEntity = false;
    }
    catch (Exception ex)
    {
      // Disposal errors are swallowed here so the original creation failure is the one reported
      // through the wrapping DdsException.
      try { Entity?.Dispose(); } catch { }
      Entity = null;
      throw new Omg.Dds.Core.DdsException($"Failed to create participant with domain ID {config.DomainId}", ex);
    }
  }

  /// <summary>
  /// 기본 Publisher와 Subscriber 초기화
  /// </summary>
  /// <param name="config">구성 정보</param>
  private void InitializeDefaultEndpoints(ParticipantConfiguration config)
  {
    // 디폴트 이름으로 Publisher/Subscriber 생성
    CreateDefaultPublisher(config.DefaultPublisherConfiguration);
    CreateDefaultSubscriber(config.DefaultSubscriberConfiguration);
  }

  /// <summary>
  /// 기본 Publisher 생성 및 등록
  /// </summary>
  /// <param name="config">구성 정보</param>
  private void CreateDefaultPublisher(PublisherConfiguration config)
  {
    // A null configuration falls back to an empty name, which then becomes the dictionary key of
    // the default publisher.
    config ??= new PublisherConfiguration("");
    // 메서드 재활용 - Publisher 생성
    var publisher = this.GetOrCreatePublisher(config);

    // 딕셔너리에 등록
    _publishers.TryAdd(config.PublisherName, publisher);
  }

  /// <summary>
  /// 기본 Subscriber 생성 및 등록
  /// </summary>
  /// <param name="config">구성 정보</param>
  private void CreateDefaultSubscriber(SubscriberConfiguration? config)
  {
    config ??= new SubscriberConfiguration("");
    // 메서드 재활용 - Subscriber 생성
    var subscriber = this.GetOrCreateSubscriber(config);

    // 딕셔너리에 등록
    _subscribers.TryAdd(config.SubscriberName, subscriber);
  }

  #endregion DomainParticipantInstance private methods

  #region DomainParticipantInstance 리소스 관리

  /// <inheritdoc cref="IDomainParticipantProvider.LookupTopicDescription(string)"/>
  ITopicDescription IDomainParticipantProvider.LookupTopicDescription(string topicName)
  {
    ArgumentNullException.ThrowIfNull(Entity, "DomainParticipant Entity is null.");
    return Entity.LookupTopicDescription(topicName);
  }

  /// <inheritdoc cref="IDomainParticipantProvider.LookupTopic(string)"/>
  IAnyTopic? IDomainParticipantProvider.LookupTopic(string topicName)
  {
    return this.Entity?.LookupTopicDescription(topicName) as IAnyTopic;
  }

  /// <inheritdoc cref="IDomainParticipantProvider.LookupTopic{T}(string)"/>
  Topic<T>? IDomainParticipantProvider.LookupTopic<T>(string topicName)
  {
    return this.Entity?.LookupTopicDescription(topicName) as Topic<T>;
  }

  /// <inheritdoc cref="IDomainParticipantProvider.GetOrCreateTopic(TopicConfiguration)"/>
  ITopic IDomainParticipantProvider.GetOrCreateTopic(TopicConfiguration config)
  {
    return GetOrCreateTopic(config.TopicKey.TopicType, config.TopicKey.TopicName, config.TypeName, config.Profile);
  }

  /// <summary>
  /// 토픽 인스턴스 생성 또는 기존 인스턴스 조회
  /// </summary>
  internal TopicInstance<T> GetOrCreateTopic<T>(TopicConfiguration config)
      where T : IEquatable<T>
  {
    // Creation runs under _creationLock, the same lock disposal takes, so a topic cannot be added
    // while the containers are being emptied; the IsDisposed check inside rejects calls that
    // arrive after disposal.
    var entity = _topics.GetOrAddSafe(
        config.TopicKey,
        _creationLock,
        (key) =>
        {
          if (IsDisposed) throw new ObjectDisposedException(GetType().FullName);
          try
          {
            return new TopicInstance<T>(this, config);
          }
          catch (Exception ex)
          {
            throw new InvalidOperationException($"Failed to create Topic with key {key}: {ex.Message}", ex);
          }
        });

    // One key can hold a topic of a different generic type if it was first created through another
    // T; that case throws rather than returning a mismatched instance.
    return entity is not TopicInstance<T> topic
        ? throw new InvalidOperationException($"{
          (entity!.IsLookupEntity ? $"Topic with key {config.TopicKey}" : $"Topic with key {config.TopicKey}")} " +
              $"was {
                (entity.IsLookupEntity ? "looked up but has incorrect type" : "created but has incorrect type")
              }. Expected {typeof(TopicInstance<T>).Name}, found {entity.GetType().Name}")
        : topic;
  }

  /// <inheritdoc cref="IDomainParticipantProvider.GetOrCreateTopic{T}(TopicConfiguration)"/>
  TopicInstance<T> IDomainParticipantProvider.GetOrCreateTopic<T>(TopicConfiguration config)
  {
    return this.GetOrCreateTopic<T>(config);
  }

  /// <summary>
  /// 타입과 토픽 이름으로 토픽을 가져오거나 생성합니다.
  /// </summary>
  /// <param name="t">대상 Type의 타입 - <see cref="System.Type"/></param>
  /// <param name="topicName">토픽 이름 - <see cref="string"/></param>
  /// <param name="typeName">토픽 데이터 유형 등록 이름 - <see cref="string"/></param>
  /// <param name="profile">Qos 정의 문자열 - <see cref="string"/></param>
  /// <returns></returns>
  public ITopic GetOrCreateTopic(System.Type t, string topicName = "", string typeName = "", string profile = "")
  {
    var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
    // The generic interface method is called through reflection because T is known only as a
    // runtime Type here; the binding flags must match the public instance method of
    // IDomainParticipantProvider.
    return Common.MethodBuilderFactory.Create(typeof(IDomainParticipantProvider), nameof(this.GetOrCreateTopic))
      .Generic(t)
      .Arguments(typeof(TopicConfiguration))
      .BindingFlags(flags)
      .Instance(this)
      .Invoke<ITopic>(
        new TopicConfiguration(TopicKey.Create(t, topicName, typeName)).WithProfile(profile));
  }

  /// <inheritdoc cref="IDomainParticipantProvider.LookupPublisher(string)"/>
  Publisher? IDomainParticipantProvider.LookupPublisher(string publisherName)
  {
    return Entity?.LookupPublisher(publisherName);
  }

  /// <summary>
  /// 새로운 Publisher 생성 또는 기존 Publisher 반환
  /// </summary>
  /// <param name="config">Publisher 구성 정보</param>
  /// <returns>생성되거나 찾은 Publisher 인스턴스</returns>
  internal PublisherInstance GetOrCreatePublisher(PublisherConfiguration config)
  {
    // The same lock and disposed check as for topics apply, so publishers are created at most once
    // per name and never after disposal.
    return _publishers.GetOrAddSafe(
        config.PublisherName,
        _creationLock,
        (key) =>
        {
          if (IsDisposed) throw new ObjectDisposedException(GetType().FullName);
          try
          {
            return new PublisherInstance(this, config);
          }
          catch (Exception ex)
          {
            throw new InvalidOperationException($"Failed to create publisher with key {key}: {ex.Message}", ex);
          }
        });
  }

  /// <summary>
  /// 이름으로 Publisher를 가져오거나 생성합니다.
  /// </summary>
  /// <param name="publisherName">Publisher 이름 - <see cref="string"/></param>
  /// <param name="profile">Qos 정의 문자열 - <see cref="string"/></param>
  /// <returns>생성되거나 찾은 Publisher 인스턴스</returns>
  public PublisherInstance GetOrCreatePublisher(
    string publisherName = "DefaultPublisher",
    string profile = "")
  {
    return this.GetOrCreatePublisher(new PublisherConfiguration(publisherName).WithProfile(profile));
  }

  /// <summary>
  /// 데이터 라이터 생성
  /// </summary>
  /// <param name="topic">토픽 키</param>
  /// <param name="profile">프로파일</param>
  /// <param name="publisherName">Publisher 이름</param>
  /// <returns>데이터 라이터</returns>
  public DataWriterInstance<T> GetOrCreateDataWriter<T>(
    TopicKey topic, string profile = "", string publisherName = "DefaultPublisher")
    where T : class, IEquatable<T>
  {
    var publisher = GetOrCreatePublisher(publisherName);
    return publisher?.GetOrCreateDataWriter<T>(
        new DataWriterConfiguration(topic).WithProfile(profile));
  }

  /// <summary>
  /// 토픽 이름과 Qos 정의 문자열로 데이터 라이터를 가져오거나 생성합니다.
  /// </summary>
  /// <typeparam name="T">대상 Type</typeparam>
  /// <param name="topicName">토픽 이름 - <see cref="string"/></param>
  /// <param name="typeName">토픽 데이터 유형 등록 이름 - <see cref="string"/></param>
  /// <param name="profile">Qos 정의 문자열 - <see cref="string"/></param>
  /// <param name="publisherName">Publisher 이름 - <see cref="string"/></param>
  /// <returns>생성되거나 찾은 DataWriter 인스턴스</returns>
  public DataWriterInstance<T> GetOrCreateDataWriter<T>(
    string topicName = "", string typeName = "", string profile = "", string publisherName = "DefaultPublisher")
    where T : class, IEquatable<T>
  {
    var publisher = GetOrCreatePublisher(publisherName);
    return publisher?.GetOrCreateDataWriter<T>(
        new DataWriterConfiguration(TopicKey.Create(typeof(T), topicName, typeName)).WithProfile(profile));
  }

  /// <summary>
  /// 데이터 라이터 가져오기 또는 생성
  /// </summary>
  /// <param name="topic">토픽 키</param>
  /// <param name="profile">프로파일</param>
  /// <param name="publisherName">Publisher 이름</param>
  /// <returns>데이터 라이터</returns>
  public IDataWriter? GetOrCreateDataWriter(
    TopicKey topic, string profile = "", string publisherName = "DefaultPublisher")
  {
    var publisher = this.GetOrCreatePublisher(publisherName);
    return publisher?.GetOrCreateDataWriter(topic, profile);
  }

  /// <summary>
  /// 토큰, 토픽 이름 및 Qos 정의 문자열로 데이터를 기록하고, 데이터 라이터가 없으면 생성하여 등록 후 데이터를 기록합니다.
  /// </summary>
  /// <typeparam name="T">대상 Type</typeparam>
  /// <param name="value">Write 대상 T 타입의 객체 - <see cref="T"/></param>
  /// <param name="topicName">토픽 이름 - <see cref="string"/></param>
  /// <param name="typeName">토픽 데이터 유형 등록 이름 - <see cref="string"/></param>
  /// <param name="profile">Qos 정의 문자열 - <see cref="string"/></param>
  /// <param name="publisherName">Publisher 이름 - <see cref="string"/></param>
  /// <returns>Write 선행 작업 성공 여부 - 선행 작업은 DataWriter의 생성 등 준비 작업을 의미함</returns>
  public bool Write<T>(T value, string topicName = "", string typeName = "", string profile = "", string publisherName = "DefaultPublisher")
    where T : class, IEquatable<T>
  {
    // A missing publisher or writer makes this return false; a true result means only that a
    // writer was ready, not that the sample was delivered.
    var writer = this.GetOrCreateDataWriter<T>(TopicKey.Create(typeof(T), topicName, typeName), profile, publisherName);
    if (writer == null) return false;
    writer?.Write(value);
    return true;
  }


  /// <summary>
  /// 토픽 이름, 데이터 유형 및 Qos 정의 문자열로 데이터를 기록하고, 데이터 라이터가 없으면 생성하여 등록 후 데이터를 기록합니다.
  /// </summary>
  /// <param name="value">Write 대상 T 타입의 익명 객체 - <see cref="object"/></param>
  /// <param name="topicName">토픽 이름 - <see cref="string"/></param>
  /// <param name="typeName">토픽 데이터 유형 등록 이름 - <see cref="string"/></param>
  /// <param name="profile">Qos 정의 문자열 - <see cref="string"/></param>
  /// <param name="publisherName">Publisher 이름 - <see cref="string"/></param>
  /// <returns>Write 선행 작업 성공 여부 - 선행 작업은 DataWriter의 생성 등 준비 작업을 의미함</returns>
  public bool Write(object value, string topicName = "", string typeName = "", string profile = "", string publisherName = "DefaultPublisher")
  {
    var dataType = value?.GetType();
    // A null value has no runtime type to build a topic key from, so it returns false without
    // creating anything.
    if (dataType == default) return false;

    var writer = this.GetOrCreateDataWriter(TopicKey.Create(dataType, topicName, typeName), profile, publisherName);
    if (writer == null) return false;
    writer.Write(value);
    return true;
  }

  /// <summary>
  /// 데이터 쓰기
  /// </summary>
  /// <param name="value">Write 대상 T 타입의 객체 - <see cref="T"/></param>
  /// <param name="topic">토픽 정보</param>
  /// <param name="publisherName">Publisher 이름</param>
  /// <returns>Write 선행 작업 성공 여부 - 선행 작업은 DataWriter의 생성 등 준비 작업을 의미함</returns>
  public bool Write<T>(T value, TopicKey topic, string publisherName = "DefaultPublisher")
    where T : class, IEquatable<T>
  {
    var writer = this.GetOrCreateDataWriter<T>(topic, "", publisherName);
    if (writer == null) return false;
    writer.Write(value);
    return true;
  }

  /// <summary>
  /// 데이터 쓰기
  /// </summary>
  /// <param name="value">Write 대상 T 타입의 익명 객체 - <see cref="object"/></param>
  /// <param name="topic">토픽 정보</param>
  /// <param name="publisherName">Publisher 이름</param>
  /// <returns>Write 선행 작업 성공 여부 - 선행 작업은 DataWriter의 생성 등 준비 작업을 의미함</returns>
  public bool Write(object value, TopicKey topic, string publisherName = "DefaultPublisher")
  {
    var writer = this.GetOrCreateDataWriter(topic, "", publisherName);
    if (writer == null) return false;
    writer.Write(value);
    return true;
  }

  /// <summary>
  /// 새로운 Subscriber 생성 또는 기존 Subscriber 반환
  /// </summary>
  /// <param name="config">Subscriber 구성 정보</param>
  /// <returns>생성되거나 찾은 Subscriber 인스턴스</returns>
  internal SubscriberInstance GetOrCreateSubscriber(SubscriberConfiguration config)
  {
    // Subscribers follow the same once-per-name, lock-guarded creation as publishers.
    return _subscribers.GetOrAddSafe(
        config.SubscriberName,
        _creationLock,
        (key) =>
        {
          if (IsDisposed) throw new ObjectDisposedException(GetType().FullName);
          try
          {
            return new SubscriberInstance(this, config);
          }
          catch (Exception ex)
          {
            throw new InvalidOperationException($"Failed to create subscriber with key {key}: {ex.Message}", ex);
          }
        });
  }

  /// <inheritdoc cref="IDomainParticipantProvider.LookupSubscriber(string)"/>
  Subscriber? IDomainParticipantProvider.LookupSubscriber(string subscriberName)
  {
    return this.Entity?.LookupSubscriber(subscriberName);
  }

  /// <summary>
  /// 이름으로 Subscriber를 가져오거나 생성합니다.
  /// </summary>
  /// <param name="subscriberName">Subscriber 이름 - <see cref="string"/></param>
  /// <param name="profile">Qos 정의 문자열 - <see cref="string"/></param>
  /// <returns>생성되거나 찾은 Subscriber 인스턴스</returns>
  public SubscriberInstance GetOrCreateSubscriber(
    string subscriberName = "DefaultSubscriber",
    string profile = "")
  {
    return this.GetOrCreateSubscriber(new SubscriberConfiguration(subscriberName).WithProfile(profile));
  }

  /// <summary>
  /// 컨테이너에 있는 엔터티 해제
  /// 라이프사이클 준수를 위해 해제 메소드는 실패할 가능성이 있음.
  /// 따라서 실패해도 해제가 시도될 수 있도록
  /// 각 리소스에 대한 정리 메소드를 독립적 구간(try/catch 구간)으로 호출합니다.
  /// </summary>
  protected override void DisposeContainedEntities()
  {
    // Disposal holds _creationLock so no GetOrCreate call can add entities to a container while it
    // is being emptied.
    lock (_creationLock)
    {
      DisposeContainedEntitiesCore();
    }
  }

  /// <summary>
  /// DisposeContainedEntities의 실제 구현 (Lock 내부 호출)
  /// </summary>
  private void DisposeContainedEntitiesCore()
  {
    try
    {
      // 구독자 해제
      var subscribers = _subscribers.ToArray();
      // Each entity is released in its own try block so one failure is logged and the rest are
      // still released.
      foreach (var sub in subscribers)
      {
        try
        {
          WriteLog($"Disposing Subscriber: {sub.Key}", LogLevel.Information);
          sub.Value?.Dispose();
        }
        catch (Exception ex)
        {
          WriteExceptionLog($"Caught disposing Subscriber {sub.Key}: {ex.Message}", ex);
        }
      }
      // Containers are cleared even when some entries failed to release, so no stale instance is
      // handed out later.
      _subscribers.Clear();

      // 게시자 해제
      var publishers = _publishers.ToArray();
      foreach (var pub in publishers)
      {
        try
        {
          WriteLog($"Disposing Publisher: {pub.Key}", LogLevel.Information);
          pub.Value?.Dispose();
        }
        catch (Exception ex)
        {
          WriteExceptionLog($"Caught disposing Publisher {pub.Key}: {ex.Message}", ex);
        }
      }
      _publishers.Clear();

      // 주제 해제
      var topics = _topics.ToArray();
      foreach (var topic in topics)
      {
        try
        {
          WriteLog($"Disposing Topic: {topic.Key}", LogLevel.Information);
          topic.Value?.Dispose();
        }
        catch (Exception ex)
        {
          WriteExceptionLog($"Caught disposing Topic {topic.Key}: {ex.Message}", ex);
        }
      }
      _topics.Clear();

      // DomainParticipant는 외부에서 Lookup 한 경우 소유권이 없으므로,
      // 내부에서 해제하지 않음 (다른 사용자가 사용 중일 수 있음)
      // _factory.CreateParticipant로 생성하면 소유권을 가짐.
      // LookupParticipant로 찾으면 소유권이 없음.

      try
      {
        // Only a participant this instance created has its remaining entities released; a
        // looked-up participant belongs to another user.
        if (!IsLookupEntity)
        {
          WriteLog($"Disposing DomainParticipant contained entities", LogLevel.Information);
          Entity?.DisposeContainedEntities(); // Participant가 관리하는 리소스 정리
        }
      }
      catch (Exception ex)
      {
        WriteExceptionLog($"Caught disposing DomainParticipant contained entities: {ex.Message}", ex);
      }
    }
    catch (Exception ex)
    {
      WriteExceptionLog($"Critical error during DisposeContainedEntities: {ex.Message}", ex);
      // Only a failure outside the per-entity blocks reaches here; it is logged and rethrown to
      // the caller.
      throw;
    }
  }
  #endregion DomainParticipantInstance 리소스 관리
}
