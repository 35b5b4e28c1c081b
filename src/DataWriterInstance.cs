/*
 * Wraps one typed DDS data writer for a topic key. Its constructor either reuses a writer found by
 * lookup or creates one through the publisher provider and registers it on its typed topic. It
 * then builds Token from a removal token over the provider's DataWriters collection and a cleanup
 * action. Cleanup disposes only writers this instance created; looked-up writers are only
 * released. The write methods return the instance for chaining. Write(object), Write(T), Flush,
 * WriteAndFlush, AssertLiveliness and WaitForAsynchronousPublishing do nothing when no entity is
 * held; RegisterInstance and the sample overloads throw instead.
 */
using System;
using System.Reactive.Disposables;
using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using Omg.Dds.Core;
using Rti.Dds.Publication;

namespace ElviLor.Enc.Net;

public class DataWriterInstance<T> : DdsInstance<TopicKey, DataWriter<T>, DataWriterQos>, IDataWriter<T>, IDataWriter where T : class, IEquatable<T>
{
    private readonly IPublisherProvider _provider;
    /// <summary>
    /// Typed topic the created writer is registered on; stays null for looked-up writers.
    /// </summary>
    private TopicInstance<T>? _referenceTopic;

    public override TopicKey Key { get; init; }

    public string Name => Key.TopicName;
    public string TypeName => Key.TypeName;

    public override DataWriterQos Qos
    {
        // Yields null while no entity is held, because of the null-forgiving operator.
        get => Entity?.Qos!;
        protected set
        {
            if (Entity == null)
            {
                throw new InvalidOperationException("DataWriter Entity is null. Cannot set Qos.");
            }

            Entity.Qos = value;
        }
    }

    /// <summary>
    /// Exposes the held entity under its untyped base type; null after cleanup.
    /// </summary>
    public AnyDataWriter Writer => Entity;

    public void AssertLiveliness()
    {
        // Does nothing once the entity has been cleared.
        Entity?.AssertLiveliness();
    }

    internal DataWriterInstance(IPublisherProvider provider, DataWriterConfiguration config)
    {
        _provider = provider;
        Key = config.TopicKey;
        Logger = DdsInstance.CreateLogger($"DataWriter {config.TopicName}::{config.TypeName}");
        // Tries lookup first when configured, otherwise creates; any failure leaves Entity null
        // and propagates out of the constructor.
        InitializeDataWriter(config);
    }

    private void WriteLogMessage(int domainId, string publisherName, string topicName, string typeName, string action)
    {
        var message = $"[Domain: {domainId} Publisher: {publisherName} DATAWRITER => {topicName}::{typeName}] {action}";
        // Logs at info level through Logger; nothing is written when Logger is null.
        Logger?.Info("DataWriter",message);
    }
    
    private void InitializeDataWriter(DataWriterConfiguration config)
    {
        if (!TryLookupExistingDataWriter(config))
        {
            CreateNewDataWriter(config);
        }

        if (Entity == null)
        {
            // Catches a creation call that returned null without throwing.
            throw new DdsException($"Failed to initialize DataWriter {config.TopicName}: Entity is null");
        }

        try
        {
            InitializeDisposable(config);
        }
        catch
        {
            // 엔터티 생성 후 Token 구성이 실패하면 orphan 엔터티가 남지 않도록 정리한다.
            // 조회한 엔터티는 소유하지 않으므로 dispose 하지 않고 null 로만 해제한다.
            if (!IsLookupEntity)
            {
                // Only an entity this instance created is disposed; a looked-up writer belongs
                // elsewhere.
                DisposeEntityOnFailure();
            }

            // Cleared in both cases so no half-initialized writer stays reachable.
            Entity = null;
            throw;
        }
    }

    private void InitializeDisposable(DataWriterConfiguration config)
    {
        var domainId = _provider.DomainId;
        var publisherName = _provider.PublisherName;
        var topicName = config.TopicName;
        var typeName = config.TypeName;

        // Built first; a null DataWriters collection throws here, and InitializeDataWriter's catch
        // releases the entity.
        var removalToken = CreateDictionaryRemovalToken();
        var cleanupToken = CreateCleanupDisposable(domainId, publisherName, topicName, typeName);

        Token = new CompositeDisposable(removalToken, cleanupToken);
    }

    private IDisposable CreateCleanupDisposable(int domainId, string publisherName, string topicName, string typeName)
    {
        return Disposable.Create(() =>
        {
            // cleanup 예외는 로그로 남기고 삼키며, finally 에서 Entity = null (DataReaderEntity 와 동일)
            try
            {
                // Errors are logged and swallowed, and finally clears Entity, so a repeated run
                // returns early.
                CleanupEntity(domainId, publisherName, topicName, typeName);
            }
            catch (Exception e)
            {
                WriteExceptionLog($"Caught during DataWriter cleanup: {e.Message}", e);
            }
            finally
            {
                Entity = null;
            }
        });
    }

    private void CleanupEntity(int domainId, string publisherName, string topicName, string typeName)
    {
        if (Entity == null)
        {
            return;
        }

        if (!IsLookupEntity)
        {
            WriteLogMessage(domainId, publisherName, topicName, typeName, "Disposing");
            // The topic reference is dropped before Entity.Dispose, so the topic stops counting a
            // writer being torn down.
            _referenceTopic?.RemoveReference(this);
            _referenceTopic = null;
            Entity.Dispose();
            WriteLogMessage(domainId, publisherName, topicName, typeName, "Disposed successfully");
        }
        else
        {
            // A looked-up writer is only logged as released; the finally block in the cleanup
            // action clears it.
            WriteLogMessage(domainId, publisherName, topicName, typeName, "Release Lookup Reference");
        }
    }

    private DictionaryRemovalToken<TopicKey, IDataWriter> CreateDictionaryRemovalToken() =>
        new(_provider.DataWriters ?? throw new InvalidOperationException("Provider DataWriters is null"), Key);

    private bool TryLookupExistingDataWriter(DataWriterConfiguration config)
    {
        if (!config.UseLookupEntity)
        {
            return false;
        }

        Entity = _provider.LookupDataWriter<T>(config.TopicKey);

        if (Entity != null)
        {
            // Rejects a found writer whose topic type name differs from the configured one, before
            // it is marked as borrowed.
            if (Entity.Topic.TypeName != config.TypeName)
            {
                throw new DdsException(
                    $"Type mismatch for DataWriter {config.TopicName}. " +
                    $"Expected: {config.TypeName}, Found: {Entity.Topic.TypeName}");
            }

            // Marks the entity as borrowed, so cleanup and the failure paths release it without
            // disposing it.
            IsLookupEntity = true;
            WriteLogMessage(_provider.DomainId, _provider.PublisherName, config.TopicName, config.TypeName,
                "Lookup Created");
            return true;
        }

        return false;
    }
    
    private void CreateNewDataWriter(DataWriterConfiguration config)
    {
        if (_provider.Publisher == null)
        {
            throw new InvalidOperationException("Publisher is not initialized");
        }

        try
        {
            Entity = _provider.CreateDataWriter<T>(config.TopicKey, config.Qos);
            _referenceTopic = _provider.GetTopic<T>(config.TopicKey);
            // Any throw in these steps, from creation, GetTopic or AddReference, lands in the
            // catch, which disposes the new writer.
            _referenceTopic.AddReference(this);
            IsLookupEntity = false;

            WriteLogMessage(_provider.DomainId, _provider.PublisherName, config.TopicName, config.TypeName, "Created");
        }
        catch (Exception e)
        {
            // Releases any topic reference and the new writer, then wraps the original exception
            // with the topic and type names.
            DisposeEntityOnFailure();
            throw new DdsException($"Failed to create DataWriter {config.TopicName}::{config.TypeName}", e);
        }
    }

    private void DisposeEntityOnFailure()
    {
        try
        {
            // Exceptions are swallowed; finally clears both fields even if Dispose throws.
            _referenceTopic?.RemoveReference(this);
            Entity?.Dispose();
        }
        catch
        {
            // ignore
        }
        finally
        {
            Entity = null;
            _referenceTopic = null;
        }
    }

    protected override DataWriterQos GetEntityQos(string profile)
    {
        // The QoS for a profile is resolved from the topic name, not the type name.
        return QosResolver.GetDataWriterQos(Key.TopicName, profile);
    }

    public IDataWriter RegisterInstance(object message, out ISampleData sample)
    {
        ArgumentNullException.ThrowIfNull(Entity, nameof(Entity));
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        // Builds an untyped sample from the entity and message and returns it through the out
        // parameter; nothing is written here.
        sample = SampleData.Create(Entity, message);
        return this;
    }

    public IDataWriter<T> RegisterInstance(T message, out ISampleData<T> sample)
    {
        ArgumentNullException.ThrowIfNull(Entity, nameof(Entity));
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        // Typed counterpart of the untyped overload, passing null as the third argument to
        // SampleData<T>.Create.
        sample = SampleData<T>.Create(Entity, message, null);

        return this;
    }

    public IDataWriter Write(object message)
    {
        // A null message or cleared entity is a silent no-op that still returns this for chaining.
        if (message is null || Entity is null)
        {
            return this;
        }

        try
        {
            // Messages of type T use the typed Write; any other object goes through WriteUntyped.
            if (message is T typedMessage)
            {
                Entity.Write(typedMessage);
            }
            else
            {
                Entity.WriteUntyped(message);
            }
        }
        catch (Exception e)
        {
            // Writer errors are logged and swallowed, so a chained caller sees no failure.
            Logger?.Error("DataWriter", "Data Writer Exception", e, null, ("Message", e.Message));
        }

        return this;
    }

    public IDataWriter<T> Write(T message)
    {
        if (message is null || Entity is null)
        {
            return this;
        }

        try
        {
            Entity.Write(message);
        }
        catch (Exception e)
        {
            Logger?.Error("DataWriter", "Data Writer Exception", e, null, ("Message", e.Message));
        }

        return this;
    }

    public IDataWriter Flush()
    {
        // Does nothing once the entity has been cleared.
        Entity?.Flush();
        return this;
    }

    public IDataWriter<T> Write(ISampleData<T> data)
    {
        // Unlike Write(T), this throws ArgumentNullException when no entity is held, and writer
        // exceptions propagate. The message and its Params are written together.
        ArgumentNullException.ThrowIfNull(Entity, nameof(Entity));

        Entity.Write(data.Message, data.Params);
        return this;
    }

    public IDataWriter Write(ISampleData data)
    {
        ArgumentNullException.ThrowIfNull(Entity, nameof(Entity));

        // Untyped counterpart of the typed sample overload; it throws and propagates in the same
        // way.
        Entity.WriteUntyped(data.Message, data.Params);
        return this;
    }

    public IDataWriter WriteAndFlush(object message)
    {
        if (message is null || Entity is null)
        {
            return this;
        }

        // Write swallows writer exceptions, so Flush still runs after a failed write.
        Write(message);
        Flush();
        return this;
    }

    public void WaitForAsynchronousPublishing(TimeSpan duration)
    {
        // Does nothing once the entity has been cleared.
        Entity?.WaitForAsynchronousPublishing(duration);
    }

    protected override void DisposeContainedEntities()
    {
        // DataWriter는 소유한 observable/stream이 없으므로 추가 처리가 필요 없습니다.
    }

    public Type DataType()
    {
        // Reports the topic type held in Key, not the generic argument T.
        return Key.TopicType;
    }
}
