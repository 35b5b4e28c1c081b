/*
 * Carries samples over a DDS domain participant. It turns each topic's incoming samples into
 * transport DataReceived and ReadCompleted events through Bind, and sends samples through data
 * writers created on demand. The public constructor only borrows the participant. The internal
 * constructor can take ownership, in which case Dispose0 disposes the participant after the
 * transport has closed.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net;

/// <summary>
/// RTI DDS 통신 채널입니다.
/// State 기반 생명주기, DataReceived/ReadCompleted 이벤트,
/// CleanUpTask 등록/해제를 제공합니다.
/// </summary>
public class DdsTransport : AbstractTransport
{
    private readonly DomainParticipantInstance _instance;
    private readonly bool _ownsInstance;

    public override ChannelType TransportChannelType => ChannelType.DDS;

    public DomainParticipantInstance Participant => _instance;

    public DdsTransport(DomainParticipantInstance instance) : this(instance, ownsInstance: false) { }

    internal DdsTransport(DomainParticipantInstance instance, bool ownsInstance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        _instance = instance;
        _ownsInstance = ownsInstance;

        Logger = CreateLogger($"DdsTransport Domain:{instance.Key}");
        // The state is set and FireActive is raised inside the constructor, so handlers attached
        // after construction never receive this Active notification.
        SetState(TransportState.Active);
        FireActive();
    }

    protected override void Dispose0()
    {
        // Close and the base cleanup run first, so registered subscriptions are torn down while an
        // owned participant is still alive.
        Close();
        base.Dispose0();

        if (_ownsInstance)
        {
            _instance.Dispose();
        }
    }

    public IObservable<T> DataAvailable<T>(TopicKey topicKey, ReadCondition? condition = null, string profile = "", string subscriberName = "DefaultSubscriber")
        where T : class, IEquatable<T>, new()
    {
        // The `as` cast yields null when a reader already exists for this topic with a different
        // sample type, which the check below handles.
        var reader = _instance.GetOrCreateSubscriber(subscriberName, "").GetOrCreateDataReader(topicKey, profile) as DataReaderInstance<T>;
        if (reader == null)
        {
            WriteLog(LogLevel.Warning, $"DDS 리더 타입 불일치({topicKey}): 기대 {typeof(T).Name} — 빈 스트림 반환");
            return Observable.Empty<T>();
        }

        return reader.DataAvailable<T>(condition, true);
    }

    public IDisposable Bind<T>(TopicKey topicKey, ReadCondition? condition = null, string profile = "", string subscriberName = "DefaultSubscriber")
        where T : class, IEquatable<T>, new()
    {
        // An error on the stream is only logged; ReadCompleted fires only on normal completion.
        IDisposable subscription = DataAvailable<T>(topicKey, condition, profile, subscriberName)
            .Subscribe(
                onNext: (sample) =>
                {
                    FireDataReceived(sample);
                },
                onError: exception =>
                {
                    WriteExceptionLog($"DDS 구독 오류({topicKey}): {exception.Message}", exception);
                },
                onCompleted: () =>
                {
                    FireReadCompleted();
                }
            );

        // Registering the subscription ties it to transport cleanup; the returned handle
        // deregisters it and disposes the subscription.
        AddCleanUpTask(subscription);
        // Disposing the returned handle removes the subscription from transport cleanup, so it is
        // not disposed twice.
        return Disposable.Create(() =>
        {
            RemoveCleanUpTask(subscription);
            subscription.Dispose();
        });
    }

    public IDisposable Bind<T>() where T : class, IEquatable<T>, new()
        => Bind<T>((TopicKey)typeof(T));

    public void Write(object sample, TopicKey topicKey, string profile = "", string publisherName = "DefaultPublisher")
    {
        // While the transport is not active, writes are silently dropped; a null writer from the
        // participant also drops the sample.
        if (!IsActive) return;

        _instance.GetOrCreateDataWriter(topicKey, profile, publisherName)?.Write(sample);
    }

    public void Write<TSample>(TSample sample, TopicKey topicKey, string profile = "", string publisherName = "DefaultPublisher")
        where TSample : class, IEquatable<TSample>
    {
        if (!IsActive) return;

        _instance.GetOrCreateDataWriter<TSample>(topicKey, profile, publisherName)?.Write(sample);
    }

    /// <summary>
    /// AbstractTransport.Write override.
    /// 내부적으로 GetOrCreateDataWriter를 사용합니다.
    /// </summary>
    public override void Write(object sample)
    {
        // A null sample is ignored. The topic follows the runtime type, so a Foo passed as object
        // goes to Foo's topic.
        Type? sampleType = sample?.GetType();
        if (sampleType == null) return;

        TopicKey topicKey = sampleType;
        Write(sample, topicKey, profile: "", publisherName: "DefaultPublisher");
    }

    public override void Write<TSample>(TSample sample)
    {
        // Unlike the object overload, this picks the topic from the static type TSample, not the
        // sample's runtime type.
        TopicKey topicKey = typeof(TSample);
        Write<TSample>(sample, topicKey, profile: "", publisherName: "DefaultPublisher");
    }
}
