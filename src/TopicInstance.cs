/*
 * Wraps a DDS Topic<T> that is validated from its configuration and then either looked up by name
 * on the participant or created. It records which path was taken, so cleanup disposes only
 * entities it created. Content-filtered topics over this topic are cached by TopicKey and built
 * under a lock through WithFilter, and other instances can register through AddReference.
 * DisposeContainedEntities, under the same lock, disposes registered instances and then each
 * filtered topic. The disposal token runs a removal token over the provider's Topics map and
 * releases the entity.
 */
using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using Omg.Dds.Core;
using Rti.Dds.Core;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;
using System.Collections.Concurrent;
using System.Reactive.Disposables;

namespace ElviLor.Enc.Net
{
    public class TopicInstance<T> :
                                 DdsInstance<TopicKey, Topic<T>, TopicQos>,
                                 ITopic
                                 where T : IEquatable<T>
    {
        /// <summary>
        /// Shared by WithFilter and DisposeContainedEntities, so no filtered topic is created while
        /// contained entities are being disposed.
        /// </summary>
        private readonly object _creationLock = new object();

        private readonly IDomainParticipantProvider _provider;
        /// <summary>
        /// Exposed internally so each filtered topic can build its removal token on this map.
        /// </summary>
        private readonly ConcurrentDictionary<TopicKey, IFilteredTopic> _contentFilteredTopics;
        /// <summary>
        /// Used as a concurrent set; the byte value is unused.
        /// </summary>
        private readonly ConcurrentDictionary<IDdsInstance, byte> _referenceInstances;

        public DomainParticipantInstance? Participant => _provider?.Participant;

        public ITopicDescription? Topic => Entity;

        /// <summary>
        /// Falls back to the data type's name when Entity is null; GetEntityQos resolves QoS by
        /// this name.
        /// </summary>
        public string Name => Entity?.Name ?? Key.TopicType.Name;
        public string TypeName => Entity?.TypeName ?? string.Empty;

        public override TopicKey Key { get; init; }

        public override TopicQos Qos
        {
            // Null while Entity is null; setting it without an entity throws.
            get => Entity?.Qos;
            protected set
            {
                if (Entity == null)
                {
                    throw new InvalidOperationException("Topic Entity is null. Cannot set Qos.");
                }
                Entity.Qos = value;
            }
        }

        internal ConcurrentDictionary<TopicKey, IFilteredTopic> ContentFilteredTopics => _contentFilteredTopics;


        internal TopicInstance(IDomainParticipantProvider provider, TopicConfiguration config)
        {
            _provider = provider;
            Key = config.TopicKey;
            // Validation runs before the logger, maps or entity are set up, so a bad configuration
            // fails with ArgumentException before anything is created.
            ValidateConfiguration(config);
            Logger = DdsInstance.CreateLogger($"Topic {config.TopicName}::{config.TypeName}");
            _contentFilteredTopics = new ConcurrentDictionary<TopicKey, IFilteredTopic>();
            _referenceInstances = new ConcurrentDictionary<IDdsInstance, byte>();

            InitializeTopic(config);
        }

        private void WriteLogMessage(int domainId, string? topicName, string typeName, string action)
        {
            string message = $"[Domain: {domainId} TOPIC => {topicName}::{typeName}] {action}";
            WriteLog(message, LogLevel.Information);
        }

        private static void ValidateConfiguration(TopicConfiguration config)
        {
            if (string.IsNullOrEmpty(config.TopicName))
            {
                throw new ArgumentException("TopicName cannot be null or empty", nameof(config));
            }
            if (string.IsNullOrEmpty(config.TypeName))
            {
                throw new ArgumentException("TypeName cannot be null or empty", nameof(config));
            }
            if (config.TopicKey == null)
            {
                throw new ArgumentException("TopicKey cannot be null", nameof(config));
            }
            if (config.Qos == null)
            {
                throw new ArgumentException("QoS settings cannot be null", nameof(config));
            }
        }

        private void InitializeTopic(TopicConfiguration config)
        {
            // Lookup is tried only when requested; a lookup that finds nothing falls through to
            // creation.
            if (!TryLookupExistingTopic(config))
            {
                CreateNewTopic(config);
            }

            if (Entity == null)
            {
                throw new DdsException($"Failed to initialize Topic {config.TopicName}: Entity is null");
            }

            try
            {
                InitializeDisposable(config);
            }
            catch
            {
                // If building the disposal token fails, a topic created here is disposed with
                // errors ignored, a looked-up one is left alone, and the original exception is
                // rethrown.
                if (!IsLookupEntity)
                {
                    try { Entity?.Dispose(); } catch { }
                }
                Entity = null;
                throw;
            }
        }

        private void InitializeDisposable(TopicConfiguration config)
        {
            // Domain id, topic name and type name are captured now for the cleanup log lines;
            // InvalidDomainId is used without a participant.
            var domainId = Entity?.DomainParticipant?.DomainId ?? InvalidDomainId;
            var topicName = config.TopicName;
            var typeName = config.TypeName;

            Token = new CompositeDisposable(
                                            CreateDictionaryRemovalToken(),
                                            CreateCleanupDisposable(domainId, topicName, typeName)
                                            );
        }

        private IDisposable CreateCleanupDisposable(int domainId, string topicName, string typeName)
        {
            return Disposable.Create(() =>
            {
                try
                {
                    // Errors rethrown by CleanupEntity are logged here, and Entity is cleared in
                    // every case.
                    CleanupEntity(domainId, topicName, typeName);
                }
                catch (Exception ex)
                {
                    WriteExceptionLog($"Caught during topic cleanup: {ex.Message}", ex);
                }
                finally
                {
                    Entity = null;
                }
            });
        }

        private void CleanupEntity(int domainId, string topicName, string typeName)
        {
            if (Entity == null)
            {
                return;
            }

            try
            {
                // A looked-up topic is not disposed; only the release is logged before Entity is
                // cleared.
                if (!IsLookupEntity)
                {
                    WriteLogMessage(domainId, topicName, typeName, "Disposing");
                    Entity.Dispose();
                    WriteLogMessage(domainId, topicName, typeName, "Disposed successfully");
                }
                else
                {
                    WriteLogMessage(domainId, topicName, typeName, "Release Lookup Reference");
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Caught while disposing topic {topicName}: {ex.Message}", ex);
                throw;
            }
        }

        private DictionaryRemovalToken<TopicKey, IDdsInstance> CreateDictionaryRemovalToken()
        {
            return new DictionaryRemovalToken<TopicKey, IDdsInstance>(
                _provider.Topics ?? throw new InvalidOperationException("Provider Topics is null"),
                Key
            );
        }

        private bool TryLookupExistingTopic(TopicConfiguration config)
        {
            if (!config.UseLookupEntity)
            {
                return false;
            }

            Entity = _provider.LookupTopic<T>(config.TopicName);

            if (Entity != null)
            {
                // The found topic must carry the configured type name, otherwise construction
                // fails with DdsException.
                if (Entity.TypeName != config.TypeName)
                {
                    throw new DdsException($"Type mismatch for topic {config.TopicName}. " +
                                                $"Expected: {config.TypeName}, Found: {Entity.TypeName}");
                }

                IsLookupEntity = true;
                WriteLogMessage(_provider.DomainId, config.TopicName, config.TypeName, "Lookup Created");
                return true;
            }

            return false;
        }

        private void CreateNewTopic(TopicConfiguration config)
        {
            if (_provider?.Participant == null)
            {
                throw new InvalidOperationException("Participant is not initialized");
            }

            try
            {
                // Null when the participant has no entity, which InitializeTopic turns into a
                // DdsException.
                Entity = _provider.Participant.Entity?.CreateTopic<T>(config.TopicName, config.TypeName, config.Qos);
                IsLookupEntity = false;

                WriteLogMessage(_provider.DomainId, config.TopicName, config.TypeName, "Created");
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Failed to create Topic {config.TopicName}: {ex.Message}", ex);
                throw new DdsException($"Failed to create Topic {config.TopicName}", ex);
            }
        }

        public IFilteredTopic WithFilter(string topicName, string expression, params string[] parameters)
        {
            // The cache key pairs this topic's data type with the given topic name. A second call
            // with the same name therefore returns the existing filtered topic and ignores the new
            // expression and parameters; change those through ApplyFilter on the result.
            return _contentFilteredTopics.GetOrAddSafe(TopicKey.Create(Key.TopicType, topicName), _creationLock, key =>
            {
                // Checked under the lock so no filtered topic is built for a disposed topic.
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                try
                {
                    // Passes this topic as the related topic, which the filtered topic uses for
                    // its data type, its default name and its removal token.
                    return new ContentFilteredTopicInstance<T>(_provider, this, new Filter(expression, parameters), topicName);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create ContentFilteredTopic with key {key}: {ex.Message}", ex);
                }
            });
        }

        protected override TopicQos GetEntityQos(string profile)
        {
            return QosResolver.GetTopicQos(Name, profile);
        }

        protected override void DisposeContainedEntities()
        {
            lock (_creationLock)
            {
                DisposeContainedEntitiesCore();
            }
        }

        private void DisposeContainedEntitiesCore()
        {
            try
            {
                // Registered instances are disposed without a per-item catch, so one failure skips
                // the rest and the filtered topics, and is rethrown after logging.
                foreach (var instance in _referenceInstances.Keys)
                {
                    instance.Dispose();
                }
                _referenceInstances.Clear();

                // Iterates a snapshot of the map; each filtered topic is disposed on its own, and
                // a failure is logged without stopping the loop.
                foreach (var kvp in _contentFilteredTopics.ToList())
                {
                    try
                    {
                        WriteLog($"Disposing ContentFilteredTopic for topic: {kvp.Key}", LogLevel.Information);
                        kvp.Value?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        WriteExceptionLog($"Caught disposing ContentFilteredTopic for topic {kvp.Key}: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog($"Critical error during DisposeContainedEntities: {ex.Message}", ex);
                throw;
            }
        }

        public Type GetDataType()
        {
            return Key.TopicType;
        }

        public void AddReference(IDdsInstance instance)
        {
            // Duplicate registration keeps a single entry; registered instances are disposed and
            // the set cleared in DisposeContainedEntities.
            _referenceInstances.TryAdd(instance, 0);
        }

        public void RemoveReference(IDdsInstance instance)
        {
            _referenceInstances.TryRemove(instance, out _);
        }
    }
}
