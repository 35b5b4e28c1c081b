/*
 * Wraps one DDS publisher for a domain participant provider and keeps a per-topic cache of the
 * data writers made through it. The constructor either adopts an existing publisher found by name
 * or creates a new one. It then builds a composite token that pairs a DictionaryRemovalToken over
 * the provider's Publishers dictionary with entity cleanup. Writers are created on demand, either
 * generically or by reflection from the topic key's type, under a shared lock, and are rechecked
 * against disposal after creation. Batched writes run inside coherent-change or suspension scopes
 * and reach only writers already in the cache.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using Microsoft.Extensions.Logging;
using Rti.Dds.Core;
using Rti.Dds.Publication;
using Rti.Dds.Topics;
using Omg.Dds.Core;
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net;

public class PublisherInstance : DdsInstance<string, Publisher, PublisherQos>, IPublisherProvider
{
    /// <summary>
    /// Source of the participant, domain id, publisher dictionary, publisher lookup and topics;
    /// each operation here that needs the participant goes through it.
    /// </summary>
    private readonly IDomainParticipantProvider _provider;
    /// <summary>
    /// Writers keyed by TopicKey, filled by the GetOrCreateDataWriter overloads and read by
    /// WriteTransaction and BulkWrite to route samples; the same dictionary is exposed through
    /// IPublisherProvider.DataWriters.
    /// </summary>
    private readonly ConcurrentDictionary<TopicKey, IDataWriter> _dataWriters;
    public override string Key { get; init; }
    PublisherInstance IPublisherProvider.Publisher => this;
    /// <summary>
    /// Reads through to the DDS entity, so it is null before a publisher is adopted or created and
    /// after cleanup clears Entity; setting it with no entity throws rather than being ignored.
    /// </summary>
    public override PublisherQos? Qos { get => Entity?.Qos; protected set => (Entity ?? throw new InvalidOperationException("Publisher Entity is null. Cannot set Qos.")).Qos = value; }
    int IPublisherProvider.DomainId => _provider.DomainId;
    string IPublisherProvider.PublisherName => Key;
    ConcurrentDictionary<TopicKey, IDataWriter> IPublisherProvider.DataWriters => _dataWriters;
    /// <summary>
    /// Both writer overloads pass this to GetOrAddSafe, so generic and reflective creation share
    /// one lock.
    /// </summary>
    private readonly object _creationLock = new();

    /// <summary>
    /// Key must be set before InitializePublisher, because the removal token built there is keyed
    /// by it.
    /// </summary>
    internal PublisherInstance(IDomainParticipantProvider provider, PublisherConfiguration config)
    {
        _provider = provider;
        Key = config.PublisherName!;
        Logger = CreateLogger($"Publisher({config.PublisherName})");
        _dataWriters = new ConcurrentDictionary<TopicKey, IDataWriter>();
        InitializePublisher(config);
    }

    private void WriteLogMessage(int domainId, string name, string action)
    {
        var message = $"[Domain: {domainId} PUBLISHER => {name}] {action}";
        WriteLog(message, LogLevel.Information);
    }

    /// <summary>
    /// Adopts or creates the entity, then builds the disposal token; if the token cannot be built,
    /// a newly created publisher is disposed and Entity cleared, while an adopted one is left
    /// undisposed because it was found, not created, here.
    /// </summary>
    private void InitializePublisher(PublisherConfiguration config)
    {
        if (!TryLookupExistingPublisher(config))
        {
            CreateNewPublisher(config);
        }

        // Reached when creation produced null, for example when the participant's Entity is null
        // and the null-conditional CreatePublisher call yields null.
        if (Entity == null)
        {
            throw new DdsException($"Failed to initialize Publisher {config.PublisherName} Entity is null");
        }

        try
        {
            InitializeDisposable();
        }
        catch
        {
            // If we fail to initialize disposable, we need to clean up the entity
            if (!IsLookupEntity)
            {
                // Errors from this dispose are swallowed so the exception from
                // InitializeDisposable is the one rethrown.
                try { Entity?.Dispose(); } catch { }
            }
            Entity = null;
            throw;
        }
    }

    private void InitializeDisposable()
    {
        // The domain id is read once here and captured by the cleanup closure for its log lines;
        // InvalidDomainId is used when the entity or its participant is null.
        var domainId = Entity?.DomainParticipant?.DomainId ?? InvalidDomainId;
        Token = new CompositeDisposable(
            CreateDictionaryRemovalToken(),
            CreateCleanupDisposable(domainId)
        );
    }

    private IDisposable CreateCleanupDisposable(int domainId)
    {
        // Cleanup failures are logged rather than rethrown, so this part of the token does not
        // throw, and Entity is cleared in every case so a later CleanupEntity call returns early.
        return Disposable.Create(() =>
        {
            try
            {
                CleanupEntity(domainId);
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Caught during publisher cleanup: {ex.Message}", ex);
            }
            finally
            {
                Entity = null;
            }
        });
    }

    private void CleanupEntity(int domainId)
    {
        if (Entity == null) return;
        try
        {
            // Only a publisher this instance created is disposed; an adopted one (IsLookupEntity)
            // only has its reference release logged.
            if (!IsLookupEntity)
            {
                WriteLogMessage(domainId, Key, "Disposing");
                Entity.Dispose();
                WriteLogMessage(domainId, Key, "Disposed successfully");
            }
            else
            {
                WriteLogMessage(domainId, Key, "Release Lookup Reference");
            }
        }
        catch (Exception ex)
        {
            WriteExceptionLog($"Caught while disposing Publisher {Key}: {ex.Message}", ex);
            // Rethrown so the cleanup closure logs it with its own context and still clears Entity
            // in its finally block.
            throw;
        }
    }

    private DictionaryRemovalToken<string, PublisherInstance> CreateDictionaryRemovalToken() =>
        new(_provider.Publishers ?? throw new InvalidOperationException("Provider Publishers is null"), Key);

    /// <summary>
    /// Try to lookup existing publisher
    /// </summary>
    /// <exception cref="DdsException"></exception>
    private bool TryLookupExistingPublisher(PublisherConfiguration config)
    {
        // Returns false without touching Entity when lookup is disabled; when enabled but nothing
        // is found, Entity is left null and the caller creates a new publisher.
        if (!config.UseLookupEntity) return false;
        Entity = _provider.LookupPublisher(config.PublisherName!);

        if (Entity != null)
        {
            // A found publisher must carry the configured name in its QoS; a mismatch throws
            // instead of falling back to creation.
            if (Entity.Qos.PublisherName.Name != config.PublisherName)
            {
                throw new DdsException($"Type mismatch for topic {config.PublisherName}. " +
                                       $"Expected: {config.PublisherName} Found: {Entity.Qos.PublisherName.Name}");
            }
            IsLookupEntity = true;
            WriteLogMessage(_provider.DomainId, config.PublisherName!, "Lookup Created");
            return true;
        }
        return false;
    }

    private void CreateNewPublisher(PublisherConfiguration config)
    {
        // This check sits outside the try, so a missing participant surfaces as
        // InvalidOperationException, while failures of CreatePublisher itself are wrapped in
        // DdsException.
        if (_provider.Participant == null)
        {
            throw new InvalidOperationException("Participant is not initialized");
        }

        try
        {
            Entity = _provider.Participant.Entity?.CreatePublisher(config.Qos);
            IsLookupEntity = false;
            WriteLogMessage(_provider.DomainId, config.PublisherName!, "Created");
        }
        catch (Exception ex)
        {
            WriteExceptionLog($"Failed to create Publisher {config.PublisherName}", ex);
            throw new DdsException($"Failed to create Publisher {config.PublisherName}", ex);
        }
    }

    /// <summary>
    /// Turns a profile string into publisher QoS through QosResolver; an empty profile falls back
    /// along its default publisher profile chain.
    /// </summary>
    protected override PublisherQos? GetEntityQos(string profile)
    {
        return QosResolver.GetPublisherQos(profile);
    }

    /// <summary>
    /// Lookup goes by topic name only, so other parts of the TopicKey play no role; the result is
    /// null when there is no entity.
    /// </summary>
    DataWriter<T>? IPublisherProvider.LookupDataWriter<T>(TopicKey key)
    {
        return Entity?.LookupDataWriter<T>(key.TopicName);
    }

    AnyDataWriter? IPublisherProvider.LookupDataWriter(TopicKey key)
    {
        return Entity?.LookupDataWriter(key.TopicName);
    }

    DataWriter<T> IPublisherProvider.CreateDataWriter<T>(TopicKey key, DataWriterQos? qos)
    {
        // The topic is fetched or created through the provider first, because the DDS writer is
        // created on the topic entity; a null topic ends in DdsException.
        var topic = _provider.GetOrCreateTopic<T>(
            new TopicConfiguration(key));

        if (topic != null)
        {
            return Entity?.CreateDataWriter<T>(topic.Entity, qos)!;
        }

        throw new DdsException($"Topic not Found {key}");
    }

    TopicInstance<T> IPublisherProvider.GetTopic<T>(TopicKey key)
    {
        return _provider.GetOrCreateTopic<T>(
            new TopicConfiguration(key));
    }

    ITopic IPublisherProvider.GetTopic(TopicKey key)
    {
        return _provider.GetOrCreateTopic(
            new TopicConfiguration(key));
    }

    internal DataWriterInstance<T> GetOrCreateDataWriter<T>(
        DataWriterConfiguration config)
        where T : class, IEquatable<T>
    {
        // The factory refuses to build writers once this publisher is disposed and wraps
        // construction errors in InvalidOperationException with the key in the message.
        var instance = _dataWriters.GetOrAddSafe(config.TopicKey!, _creationLock, (key) =>
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().FullName);
            try
            {
                return new DataWriterInstance<T>(this, config);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to create DataWriter with key {key}: {ex.Message}", ex);
            }
        });

        // Disposal can happen between creation and this point; if so the entry is removed, the
        // writer disposed and ObjectDisposedException thrown.
        ThrowIfDisposedAndReclaim(config.TopicKey!, instance);

        // The cache is keyed by TopicKey alone, so an entry made earlier with another T, or by the
        // reflective overload for a different type, fails here; the message says whether that
        // entry was looked up or created.
        if (instance is not DataWriterInstance<T> typedWriter)
        {
            var source = (instance as IDdsInstance)?.IsLookupEntity == true
                            ? $"DataWriter with key {config.TopicKey} was looked up but has incorrect type."
                            : $"DataWriter with key {config.TopicKey} was created but has incorrect type.";

            throw new InvalidOperationException(
                $"{source} Expected {typeof(DataWriter<T>).Name}, found {instance.GetType().Name}");
        }

        return typedWriter;
    }

    /// <summary>
    /// Path for callers that know the topic type only at run time, through topicKey.TopicType.
    /// </summary>
    public IDataWriter GetOrCreateDataWriter(
        TopicKey topicKey,
        string profile = "")
    {
        var config = new DataWriterConfiguration(topicKey).WithProfile(profile);

        var instance = _dataWriters.GetOrAddSafe(config.TopicKey!, _creationLock, key =>
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().FullName);
            try
            {
                // Closes DataWriterInstance<> over the key's TopicType and calls its non-public
                // (IPublisherProvider, DataWriterConfiguration) constructor with this publisher
                // and the config, the same constructor the generic overload calls directly.
                return (IDataWriter)ConstructorBuilderFactory.Create(typeof(DataWriterInstance<>))
                    .Generic(topicKey.TopicType)
                    .Arguments(typeof(IPublisherProvider), typeof(DataWriterConfiguration))
                    .BindingFlags(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Create(this, config);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to create DataWriter with key {key}: {ex.Message}", ex);
            }
        });

        ThrowIfDisposedAndReclaim(config.TopicKey!, instance);
        // Unlike the generic overload, no type check is made on an entry that already existed.
        return instance;
    }

    private void ThrowIfDisposedAndReclaim(TopicKey key, IDataWriter instance)
    {
        if (!IsDisposed) return;

        _dataWriters.TryRemove(key, out var _);
        (instance as IDdsInstance)?.Dispose();
        throw new ObjectDisposedException(GetType().FullName);
    }

    /// <summary>
    /// Suspends the publications of the publisher entity.
    /// </summary>
    /// <remarks>
    /// Call this operation to indicate to the Data Distribution Service
    /// (DDS) that the application is about to make multiple modifications
    /// using <see cref="DataWriter{T}"/> objects. 
    /// DDS may use this indication to optimize the transmission of the modifications.
    /// </remarks>
    public PublicationSuspensionScope SuspendPublications() => new(this);

    /// <summary>
    /// Provides synchronous writes to multiple DataWriter
    /// and ensures all writes are transmitted together as a single transaction.
    /// </summary>
    /// <remarks>
    /// By design Dispose() will revert the state and also write() will perform immediate write.
    /// </remarks>
    public CoherentChangesScope BeginCoherentChanges() => new(this);

    /// <summary>
    /// Performs a coherent set of write operations atomically.
    /// </summary> 
    public void WriteTransaction(params WriteData[] samples)
    {
        // Samples whose key has no cached writer are skipped silently, so writers must be created
        // first; an empty call opens and closes the scope with no writes.
        using (BeginCoherentChanges())
        {
            foreach (var (key, sample) in samples)
            {
                if (_dataWriters.TryGetValue(key, out var writer))
                {
                    writer.Write(sample);
                }
            }
        } // BeginCoherentChanges.Dispose() is called here
    }

    /// <summary>
    /// Performs the overall Bulk Data operation atomically.
    /// </summary>
    /// Since write() calls cause DDS to create RTPS submessages,
    /// by suspending and resuming the publications of this publisher, 
    /// the middleware is expected to generate a collection of RTPS submessages 
    /// that have just the information needed to send these submessages efficiently.
    /// This optimization can improve performance when a small number of data
    /// values change in a large number of data-objects,
    /// because the middleware can avoid re-sending the values that have not changed,
    /// and only needs to send the values that have changed.
    public void BulkWrite(params WriteData[] samples)
    {
        using (SuspendPublications())
        {
            // As in WriteTransaction, keys without a cached writer are skipped, and an empty call
            // writes nothing.
            foreach (var (key, sample) in samples)
            {
                if (_dataWriters.TryGetValue(key, out var writer))
                {
                    writer.Write(sample);
                }
            }
        } // SuspendPublications.Dispose() is called here
    }

    protected override void DisposeContainedEntities()
    {
        try
        {
            // First, create a copy of the entries to avoid collection modification issues
            var currentWriters = _dataWriters.ToList();

            // Dispose all DataWriter instances
            foreach (var kvp in currentWriters)
            {
                // Each writer is disposed in its own try, so one failure is logged and the
                // remaining writers are still disposed.
                try
                {
                    WriteLog($"Disposing DataWriter for topic: {kvp.Key}", LogLevel.Information);
                    if (kvp.Value is IDdsInstance disposable)
                    {
                        disposable.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    WriteExceptionLog($"Caught disposing DataWriter for topic {kvp.Key}: {ex.Message}", ex);
                }
            }

            // Finally dispose the RTI Publisher's contained entities
            try
            {
                // The DDS publisher's contained entities are disposed only for a publisher created
                // here; an adopted one keeps them.
                if (!IsLookupEntity)
                {
                    WriteLog("Disposing Publisher contained entities", LogLevel.Information);
                    Entity?.DisposeContainedEntities();
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Caught disposing Publisher contained entities: {ex.Message}", ex);
            }
        }
        catch (Exception ex)
        {
            WriteExceptionLog($"Critical error during DisposeContainedEntities: {ex.Message}", ex);
            // Only errors outside the per-writer and contained-entity handlers reach this point,
            // and they propagate to the caller.
            throw;
        }
    }
}
