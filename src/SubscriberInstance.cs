/*
 * Wraps a DDS Subscriber that is either looked up by name on the participant or created from the
 * configured QoS. It records which path was taken, so cleanup disposes only entities it created.
 * Readers are cached in a concurrent map keyed by TopicKey and built under a single lock. They
 * come from a generic overload or from two overloads that pick the reader's sample type at runtime
 * from the topic key. Each reader receives this object as its ISubscriberProvider and calls back
 * through the explicit interface members to look up or create DDS readers and topics. Disposal
 * runs a composite of a removal token on the provider's Subscribers map and a cleanup action,
 * while DisposeContainedEntities tears down every cached reader first.
 */
using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using Omg.Dds.Core;
using Rti.Dds.Core;
using Rti.Dds.Subscription;
using System.Collections.Concurrent;
using System.Reactive.Disposables;

namespace ElviLor.Enc.Net
{
    public class SubscriberInstance
        : DdsInstance<string, Subscriber, SubscriberQos>
        , ISubscriberProvider
    {
        /// <summary>
        /// Serializes reader creation across all three GetOrCreateDataReader overloads, which share
        /// the same map and this lock.
        /// </summary>
        private readonly object _creationLock = new object();

        private readonly IDomainParticipantProvider _provider;
        /// <summary>
        /// Shared with the readers through ISubscriberProvider.DataReaders and keyed by topic, so
        /// each TopicKey holds at most one reader.
        /// </summary>
        private readonly ConcurrentDictionary<TopicKey, IDataReader> _dataReaders;

        /// <summary>
        /// Set from the configured subscriber name; it is also the key used by the removal token on
        /// the provider's Subscribers map.
        /// </summary>
        public override string Key { get; init; }

        SubscriberInstance ISubscriberProvider.Subscriber => this;

        public override SubscriberQos Qos
        {
            // Null while Entity is null, whereas the setter throws instead of ignoring the value.
            get => Entity?.Qos;
            protected set
            {
                if (Entity == null)
                {
                    throw new InvalidOperationException("Subscriber Entity is null. Cannot set Qos.");
                }
                Entity.Qos = value;
            }
        }

        int ISubscriberProvider.DomainId => _provider.DomainId;

        string ISubscriberProvider.SubscriberName => Key;

        ConcurrentDictionary<TopicKey, IDataReader> ISubscriberProvider.DataReaders => _dataReaders;

        internal SubscriberInstance(IDomainParticipantProvider provider, SubscriberConfiguration config)
        {
            _provider = provider;
            Key = config.SubscriberName;
            Logger = DdsInstance.CreateLogger($"Subscriber[{config.SubscriberName}]");
            _dataReaders = new ConcurrentDictionary<TopicKey, IDataReader>();

            InitializeSubscriber(config);
        }

        private void WriteLogMessage(int domainId, string? name, string action)
        {
            string message = $"[Domain: {domainId} SUBSCRIBER => {name}] {action}";
            WriteLog(message, LogLevel.Information);
        }

        private void InitializeSubscriber(SubscriberConfiguration config)
        {
            // Lookup runs only when the configuration asks for it; a miss falls through to
            // creating a new subscriber.
            if (!TryLookupExistingSubscriber(config))
            {
                CreateNewSubscriber(config);
            }

            // Covers creation returning no entity, for example when the participant has no
            // underlying entity.
            if (Entity == null)
            {
                throw new DdsException($"Failed to initialize Subscriber {config.SubscriberName} Entity is null");
            }

            try
            {
                InitializeDisposable();
            }
            catch
            {
                // A looked-up subscriber is left alone, while one just created here is disposed so
                // a failed setup leaves nothing behind; errors from that disposal are swallowed so
                // the original exception is rethrown.
                if (!IsLookupEntity)
                {
                    try { Entity?.Dispose(); } catch { }
                }
                Entity = null;
                throw;
            }
        }

        private void InitializeDisposable()
        {
            // Captured once for the cleanup log lines; InvalidDomainId is used when the entity has
            // no participant.
            var domainId = Entity?.DomainParticipant?.DomainId ?? InvalidDomainId;

            // The removal token is built first and throws if the provider has no Subscribers map,
            // which sends InitializeSubscriber into its rollback.
            Token = new CompositeDisposable(CreateDictionaryRemovalToken(), CreateCleanupDisposable(domainId));
        }

        private IDisposable CreateCleanupDisposable(int domainId)
        {
            return Disposable.Create(() =>
            {
                try
                {
                    CleanupEntity(domainId);
                }
                catch (Exception ex)
                {
                    // Exceptions rethrown by CleanupEntity end here and are logged, so disposing
                    // the token does not throw from this action; Entity is cleared regardless.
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
            if (Entity == null)
            {
                return;
            }

            try
            {
                // Only a subscriber this instance created is disposed; a looked-up one is released
                // by logging and then clearing Entity.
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
                throw;
            }
        }

        private DictionaryRemovalToken<string, SubscriberInstance> CreateDictionaryRemovalToken()
        {
            return new DictionaryRemovalToken<string, SubscriberInstance>(
                _provider.Subscribers ?? throw new InvalidOperationException("Provider Subscribers is null"),
                Key
            );
        }

        private bool TryLookupExistingSubscriber(SubscriberConfiguration config)
        {
            if (!config.UseLookupEntity)
            {
                return false;
            }

            Entity = _provider.LookupSubscriber(config.SubscriberName);

            if (Entity != null)
            {
                // A found subscriber must carry the configured name in its QoS, otherwise
                // construction fails with DdsException.
                if (Entity.Qos.SubscriberName.Name != config.SubscriberName)
                {
                    throw new DdsException($"Type mismatch for topic {config.SubscriberName}. " +
                                                $"Expected: {config.SubscriberName} Found: {Entity.Qos.SubscriberName.Name}");
                }

                IsLookupEntity = true;
                WriteLogMessage(_provider.DomainId, config.SubscriberName, "Lookup Created");
                return true;
            }

            return false;
        }

        private void CreateNewSubscriber(SubscriberConfiguration config)
        {
            if (_provider.Participant == null)
            {
                throw new InvalidOperationException("Participant is not initialized");
            }

            try
            {
                // Uses the configured QoS; if the participant has no entity this yields null and
                // InitializeSubscriber throws afterwards.
                Entity = _provider.Participant.Entity?.CreateSubscriber(config.Qos);
                IsLookupEntity = false;

                WriteLogMessage(_provider.DomainId, config.SubscriberName, "Created");
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Failed to create Subscriber {config.SubscriberName}", ex);
                // Any failure, including one from the participant's CreateSubscriber, is wrapped
                // in DdsException with the original as inner exception.
                throw new DdsException($"Failed to create Publisher {config.SubscriberName}", ex);
            }
        }

        protected override SubscriberQos GetEntityQos(string profile)
        {
            return QosResolver.GetSubscriberQos(profile);
        }

        DataReader<T> ISubscriberProvider.LookupDataReader<T>(TopicKey key)
        {
            // Null when this subscriber has no entity.
            return Entity?.LookupDataReader<T>(key.TopicName);
        }

        DataReader<T> ISubscriberProvider.CreateDataReader<T>(TopicKey key, DataReaderQos qos)
        {
            // Gets or creates the topic through the participant provider, then hands its DDS
            // entity to the description overload.
            var topic = _provider.GetOrCreateTopic<T>(new TopicConfiguration(key));
            if (topic != null)
            {
                return ((ISubscriberProvider)this).CreateDataReader<T>(topic.Entity, qos);
            }
            throw new DdsException($"Topic not Found {key}");
        }

        /// <summary>
        /// Tries the content-filtered and typed topic cases first so the QoS is applied. Any other
        /// description gets an untyped reader created without the QoS. That reader is kept only if
        /// it is already a DataReader&lt;T&gt;; otherwise it is disposed before throwing.
        /// </summary>
        DataReader<T> ISubscriberProvider.CreateDataReader<T>(Rti.Dds.Topics.ITopicDescription topic, DataReaderQos qos)
        {
            // A null description yields null rather than an exception.
            if (topic == null)
            {
                return null;
            }

            if (topic is Rti.Dds.Topics.ContentFilteredTopic<T> contentFilteredTopic)
            {
                return Entity?.CreateDataReader(contentFilteredTopic, qos);
            }

            if (topic is Rti.Dds.Topics.Topic<T> typedTopic)
            {
                return Entity?.CreateDataReader(typedTopic, qos);
            }

            var anyReader = Entity?.CreateDataReader(topic);

            if (anyReader == null)
            {
                return null;
            }

            if (anyReader is DataReader<T> dataReader)
            {
                return dataReader;
            }

            try { anyReader.Dispose(); } catch { }
            throw new DdsException($"Created DataReader for {topic.Name} is not DataReader<{typeof(T).Name}>");
        }

        TopicInstance<T> ISubscriberProvider.GetTopic<T>(TopicKey key)
        {
            return _provider.GetOrCreateTopic<T>(new TopicConfiguration(key));
        }

        /// <summary>
        /// Returns the cached reader for the topic key or builds a DataReaderInstance&lt;T&gt;
        /// under the creation lock, then checks for disposal and for the cached entry's type.
        /// </summary>
        internal DataReaderInstance<T> GetOrCreateDataReader<T>(DataReaderConfiguration config) where T : class, IEquatable<T>
        {
            var reader = _dataReaders.GetOrAddSafe(config.TopicKey, _creationLock, key =>
            {
                // Checked inside the factory so no reader is built for a subscriber that is
                // already disposed.
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                try
                {
                    return new DataReaderInstance<T>(this, config);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create DataReader with key {key}: {ex.Message}", ex);
                }
            });

            // Disposal can complete after the factory ran but before this point; the helper then
            // removes and disposes the reader instead of returning it.
            ThrowIfDisposedAndReclaim(config.TopicKey, reader);

            // An entry added earlier under the same key with another type argument fails here, for
            // example one built by the runtime-typed overloads when T differs from the key's
            // TopicType; the message says whether that reader was looked up or created.
            if (reader is not DataReaderInstance<T> typedReader)
            {
                var detail = reader is IDdsInstance ddsInstance && ddsInstance.IsLookupEntity
                    ? $"DataReader with key {config.TopicKey} was looked up but has incorrect type."
                    : $"DataReader with key {config.TopicKey} was created but has incorrect type.";
                throw new InvalidOperationException($"{detail} Expected {typeof(DataReader<T>).Name}, found {reader.GetType().Name}");
            }

            return typedReader;
        }

        /// <summary>
        /// Gets or creates a data reader for the specified topic.
        /// Internal method-bypass version that allows retrieving the `Entity` of DataReader and forcibly assigning it to a type-safe `DataReaderInstance<T>`
        /// </summary>
        /// <param name="topicKey">The topic key identifying the topic.</param>
        /// <param name="profile">The QoS profile name from XML configuration. Empty string or null uses factory default.</param>
        /// <returns>The data reader instance.</returns>
        public IDataReader GetOrCreateDataReader(TopicKey topicKey, string profile = "")
        {
            // The configuration built here is also what the reflectively built reader receives.
            var config = new DataReaderConfiguration(topicKey).WithProfile(profile);

            var reader = _dataReaders.GetOrAddSafe(config.TopicKey, _creationLock, key =>
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                try
                {
                    // Closes DataReaderInstance over topicKey.TopicType at runtime and calls its
                    // non-public constructor taking ISubscriberProvider and
                    // DataReaderConfiguration, so callers need no compile-time sample type; unlike
                    // the generic overload, a cached entry is returned without any type check.
                    return (IDataReader)ConstructorBuilderFactory.Create(typeof(DataReaderInstance<>))
                                        .Generic(topicKey.TopicType)
                                        .Arguments(typeof(ISubscriberProvider), typeof(DataReaderConfiguration))
                                        .BindingFlags(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                        .Create(this, config);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create DataReader with key {key}: {ex.Message}", ex);
                }
            });

            ThrowIfDisposedAndReclaim(config.TopicKey, reader);
            return reader;
        }

        /// <summary>
        /// Gets or creates a data reader for the specified topic.
        /// Internal method-bypass version that allows retrieving the `Entity` of DataReader and forcibly assigning it to a type-safe `DataReaderInstance<T>`
        /// </summary>
        /// <param name="topic">The topic schema information.</param>
        /// <param name="profile">The QoS profile name from XML configuration. Empty string or null uses factory default.</param>
        /// <returns>The data reader instance.</returns>
        public IDataReader GetOrCreateDataReader(ITopic topic, string profile = "")
        {
            // Keyed by topic.Key, so it shares entries with the other overloads for the same key.
            var reader = _dataReaders.GetOrAddSafe(topic.Key, _creationLock, key =>
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                try
                {
                    // QoS is resolved from the topic's name and the profile before the reader is
                    // built, and is passed to the constructor taking ISubscriberProvider, ITopic
                    // and DataReaderQos.
                    var qos = QosResolver.GetDataReaderQos(topic.Name, profile);
                    return (IDataReader)ConstructorBuilderFactory.Create(typeof(DataReaderInstance<>))
                                        .Generic(topic.Key.TopicType)
                                        .Arguments(typeof(ISubscriberProvider), typeof(ITopic), typeof(DataReaderQos))
                                        .BindingFlags(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                        .Create(this, topic, qos);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create DataReader with key {key}: {ex.Message}", ex);
                }
            });

            ThrowIfDisposedAndReclaim(topic.Key, reader);
            return reader;
        }

        private void ThrowIfDisposedAndReclaim(TopicKey key, IDataReader instance)
        {
            if (IsDisposed)
            {
                // Removes whatever entry is under the key, then disposes the reader passed in so
                // it does not outlive its subscriber.
                _ = _dataReaders.TryRemove(key, out _);

                if (instance is IDdsInstance ddsInstance)
                {
                    ddsInstance?.Dispose();
                }

                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Begins a coherent access scope on this subscriber.
        /// </summary>
        /// <returns>A CoherentAccessScope for this subscriber.</returns>
        public CoherentAccessScope BeginCoherentAccess()
        {
            return new CoherentAccessScope(this);
        }

        /// <summary>
        /// Immediately invokes all readers with available data.
        /// </summary>
        public void NotifyDataReaders()
        {
            // Does nothing when this subscriber has no entity.
            Entity?.NotifyDataReaders();
        }

        /// <summary>
        /// Dispose all the objects that were created using this Subscriber.
        /// </summary>
        protected override void DisposeContainedEntities()
        {
            DisposeContainedEntitiesCore();
        }

        private void DisposeContainedEntitiesCore()
        {
            try
            {
                // Iterates a ToList snapshot of the map; a failure on one reader is logged and the
                // loop continues with the next.
                foreach (var kvp in _dataReaders.ToList())
                {
                    try
                    {
                        WriteLog($"Disposing DataReader for topic: {kvp.Key}", LogLevel.Information);
                        if (kvp.Value is IDdsInstance disposable)
                        {
                            disposable?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteExceptionLog($"Caught disposing DataReader for topic {kvp.Key}: {ex.Message}", ex);
                    }
                }

                try
                {
                    // The DDS subscriber's own contained entities are torn down only when this
                    // instance created it.
                    if (!IsLookupEntity)
                    {
                        WriteLog($"Disposing Subscriber contained entities", LogLevel.Information);
                        Entity?.DisposeContainedEntities();
                    }
                }
                catch (Exception ex)
                {
                    WriteExceptionLog($"Caught disposing Subscriber contained entities: {ex.Message}", ex);
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Critical error during DisposeContainedEntities: {ex.Message}", ex);
                throw;
            }
        }
    }
}
