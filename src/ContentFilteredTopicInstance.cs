/*
 * Wraps a DDS content-filtered topic built on a related TopicInstance, reusing that topic's data
 * type under its own topic name. The constructor creates the entity through the participant. It
 * then builds a disposal token that combines a DictionaryRemovalToken over the related topic's
 * ContentFilteredTopics map with a cleanup action. Dispose runs that token once: it disposes every
 * instance registered through AddReference, then the DDS entity, and finally clears Entity. The
 * filter setters change the live entity's filter and return this for chaining, while WithFilter
 * asks the related topic for another filtered topic.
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
    public class ContentFilteredTopicInstance<T> : IFilteredTopic
                                                 , IDisposable
        where T : IEquatable<T>
    {
        /// <summary>
        /// Set by every Dispose call; once true, later calls skip the token disposal.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Holds the removal token and the cleanup action; only Dispose(true) disposes and nulls
        /// it.
        /// </summary>
        private CompositeDisposable Token;

        private readonly IDomainParticipantProvider _provider;

        private readonly TopicInstance<T> _relatedTopic;
        /// <summary>
        /// Used as a concurrent set: the byte value is a placeholder, so adding the same instance
        /// twice keeps one entry.
        /// </summary>
        private readonly ConcurrentDictionary<IDdsInstance, byte> _referenceInstances;

        public DomainParticipantInstance? Participant => _provider?.Participant;

        public ContentFilteredTopic<T>? Entity { get; internal set; }

        public ITopicDescription? Topic => Entity;

        public TopicKey Key { get; init; }

        /// <summary>
        /// Empty once Entity is null, for example after disposal or when creation returned no
        /// entity.
        /// </summary>
        public string Name => Entity?.Name ?? string.Empty;

        public string TypeName => Entity?.TypeName ?? string.Empty;

        protected ILogger? Logger { get; init; }

        public Filter? Filter => Entity?.Filter;

        private void WriteLogMessage(int domainId, string topicName, string typeName, string action)
        {
            string message = $"[Domain: {domainId} TOPIC => {topicName}::{typeName}] {action}";
            Logger?.Write(LogLevel.Information, "ContentFilteredTopic", message);
        }

        internal ContentFilteredTopicInstance(IDomainParticipantProvider provider, TopicInstance<T> relatedTopic, Filter filter, string topicName = "")
        {
            _provider = provider;
            _relatedTopic = relatedTopic;

            // An empty or null topicName defaults to filtered_ plus the related topic's name; for
            // a related topic named Orders the entity is named filtered_Orders.
            topicName = string.IsNullOrEmpty(topicName) ? "filtered_" + relatedTopic.Name : topicName;
            Key = TopicKey.Create(relatedTopic.Key.TopicType, topicName);
            _referenceInstances = new ConcurrentDictionary<IDdsInstance, byte>();

            // Stays null without throwing when the participant or its entity is missing; the
            // filter setters then do nothing and the implicit conversions yield null.
            Entity = _provider.Participant?.Entity?.CreateContentFilteredTopic<T>(topicName, relatedTopic, filter);

            InitializeDisposable();
        }

        private void InitializeDisposable()
        {
            // Captured now so the cleanup closure logs with these values; -1 marks a missing
            // participant.
            var domainId = Entity?.DomainParticipant?.DomainId ?? -1;
            var topicName = Key.TopicName;
            var typeName = Key.TypeName;

            Token = new CompositeDisposable(CreateDictionaryRemovalToken(), CreateCleanupDisposable(domainId, topicName, typeName));

        }

        private DictionaryRemovalToken<TopicKey, IFilteredTopic> CreateDictionaryRemovalToken()
        {
            // Throws while the instance is still being constructed if the related topic has no
            // filtered-topic map.
            return new DictionaryRemovalToken<TopicKey, IFilteredTopic>(
                _relatedTopic.ContentFilteredTopics ?? throw new InvalidOperationException("Provider Topics is null"),
                Key
            );
        }

        private IDisposable CreateCleanupDisposable(int domainId, string topicName, string typeName)
        {
            return Disposable.Create(() =>
            {
                try
                {
                    // If any referenced instance throws, the rest of the loop, Clear and the
                    // entity disposal are skipped; the catch below logs it and the finally still
                    // clears Entity.
                    foreach (var reader in _referenceInstances.Keys)
                    {
                        reader.Dispose();
                    }
                    _referenceInstances.Clear();
                    CleanupEntity(domainId, topicName, typeName);
                }
                catch (Exception ex)
                {
                    Logger?.Error("ContentFilteredTopic", $"Caught during topic cleanup: {ex.Message}", ex);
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
                WriteLogMessage(domainId, topicName, typeName, "Disposing");
                Entity.Dispose();
                WriteLogMessage(domainId, topicName, typeName, "Disposed successfully");
            }
            catch (Exception ex)
            {
                Logger?.Error("ContentFilteredTopic", $"Caught while disposing topic {topicName}: {ex.Message}", ex);
                // Rethrown to the cleanup closure, which logs it again and clears Entity, so
                // Dispose does not propagate it.
                throw;
            }
        }

        public Type GetDataType()
        {
            return Key.TopicType;
        }

        public IFilteredTopic Expression(string expression)
        {
            if (Entity == null)
            {
                return this;
            }

            // Builds the filter from the expression alone; use ApplyFilter to set expression and
            // parameters together.
            Entity.Filter = new Filter(expression);
            return this;
        }

        public IFilteredTopic Parameters(params string[] parameters)
        {
            if (Entity == null)
            {
                return this;
            }

            // Replaces the parameter list on the entity without building a new Filter.
            Entity.FilterParameters = parameters;
            return this;
        }

        public IFilteredTopic ApplyFilter(string expression, params string[] parameters)
        {
            if (Entity == null)
            {
                return this;
            }

            Entity.Filter = new Filter(expression, parameters);
            return this;
        }

        public static implicit operator AnyContentFilteredTopic(ContentFilteredTopicInstance<T> instance)
        {
            // Returns null once Entity has been cleared.
            return instance.Entity;
        }

        public static implicit operator ContentFilteredTopic<T>(ContentFilteredTopicInstance<T> instance)
        {
            return instance.Entity;
        }

        ~ContentFilteredTopicInstance()
        {
            // The finalizer passes false, so the token and its DDS entity are not disposed on this
            // path.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Runs the removal token and then the cleanup closure, in the order they were
                    // added to the composite.
                    Token?.Dispose();
                    Token = null;
                }
            }
            _isDisposed = true;
        }

        public void AddReference(IDdsInstance instance)
        {
            // Instances registered here are disposed by Dispose unless RemoveReference takes them
            // out first.
            _referenceInstances.TryAdd(instance, 0);
        }

        public void RemoveReference(IDdsInstance instance)
        {
            _referenceInstances.TryRemove(instance, out _);
        }

        public IFilteredTopic WithFilter(string topicName, string expression, params string[] parameters)
        {
            // Delegates to the base topic, so a filtered topic made from this one is keyed on the
            // base topic rather than being a filter of this filter.
            return _relatedTopic.WithFilter(topicName, expression, parameters);
        }
    }
}
