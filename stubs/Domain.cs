// STAND-IN for the RTI Connext DDS .NET API: the participant factory, participants and the in-process bus of a domain.
using Omg.Dds.Core;
using Rti.Dds.Core.Status;
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;

namespace Rti.Dds.Core
{
    /// <summary>One sample on its way from a writer to the readers it matches.</summary>
    internal sealed record Outgoing(AnyDataWriter Writer, object Sample, InstanceHandle Instance);

    /// <summary>The in-process bus shared by the participants of one domain id; <see cref="Sync"/> guards every entity on it.</summary>
    internal sealed class Bus
    {
        /// <summary>
        /// Buses are kept per domain id inside this process only. Connext participants discover one
        /// another across processes and hosts over the network, which never happens here.
        /// </summary>
        static readonly Dictionary<int, Bus> All = new();
        internal readonly object Sync = new();
        internal readonly int DomainId;
        internal readonly List<DomainParticipant> Participants = new();

        Bus(int domainId) { DomainId = domainId; }

        internal static Bus Get(int domainId) { lock (All) return All.TryGetValue(domainId, out var b) ? b : All[domainId] = new Bus(domainId); }
        internal static Bus[] Buses() { lock (All) return All.Values.ToArray(); }

        IEnumerable<AnyDataWriter> Writers() => Participants.SelectMany(p => p.Children.OfType<Publisher>()).SelectMany(p => p.Children.OfType<AnyDataWriter>());
        IEnumerable<AnyDataReader> Readers() => Participants.SelectMany(p => p.Children.OfType<Subscriber>()).SelectMany(s => s.Children.OfType<AnyDataReader>());

        static bool Ignores(DomainParticipant by, params Entity[] other) => other.Any(e => by.Ignored.Contains(e.InstanceHandle));

        /// <summary>
        /// Matching compares only topic name, type name and ignore lists. Connext also refuses
        /// pairs with incompatible QoS, such as a best-effort writer with a reliable reader.
        /// </summary>
        static bool Compatible(AnyDataWriter w, AnyDataReader r) =>
            w.TopicName == ((ITopicDescription)r.Related).Name && w.TopicTypeName == ((ITopicDescription)r.Related).TypeName
            && !Ignores(r.Participant, w.Participant, w.Parent!, w, w.WriterTopic)
            && !Ignores(w.Participant, r.Participant, r.Parent!, r, r.Related);

        /// <summary>Brings every writer/reader match up to date and raises the matched statuses that changed.</summary>
        internal void Rematch()
        {
            // Matching runs synchronously inside the call that created, enabled, ignored or
            // disposed an entity. Connext discovery matches endpoints asynchronously, after that
            // call has returned.
            var events = new List<Action>();
            lock (Sync)
            {
                var readers = Readers().ToList();
                foreach (var w in Writers().Concat(readers.SelectMany(r => r.Matched)).Distinct().ToList())
                    foreach (var r in readers.Concat(w.Matched).Distinct().ToList())
                    {
                        bool m = w.Live && r.Live && Compatible(w, r);
                        if (m == w.Matched.Contains(r)) continue;
                        int d = m ? 1 : -1;
                        if (m) { w.Matched.Add(r); r.Matched.Add(w); w.MatchedTotal++; r.MatchedTotal++; }
                        else { w.Matched.Remove(r); r.Matched.Remove(w); }
                        var ws = new PublicationMatchedStatus(w.MatchedTotal, w.Matched.Count, d, r.InstanceHandle);
                        var rs = new SubscriptionMatchedStatus(r.MatchedTotal, r.Matched.Count, d, w.InstanceHandle);
                        if (w.Live) events.Add(() => w.RaiseMatched(ws));
                        if (r.Live) events.Add(() => r.RaiseMatched(rs));
                    }
            }
            foreach (var e in events) Copier.Safe(e);
        }

        /// <summary>Puts a copy of each sample into every matched reader that accepts it, then raises DataAvailable once per reader.</summary>
        internal void Deliver(IEnumerable<Outgoing> items)
        {
            var notify = new List<AnyDataReader>();
            var log = new List<(string, object, bool)>();
            lock (Sync)
            {
                foreach (var o in items)
                {
                    if (!o.Writer.Live) continue;
                    log.Add((o.Writer.TopicName, o.Sample, false));
                    foreach (var r in o.Writer.Matched.Where(r => r.Live && r.Wants(o.Sample)))
                    {
                        var copy = Copier.Copy(o.Sample);
                        r.Receive(copy, o);
                        log.Add((o.Writer.TopicName, copy, true));
                        if (!notify.Contains(r)) notify.Add(r);
                    }
                }
            }
            foreach (var (topic, sample, incoming) in log) DeliveryLog.Raise(DomainId, topic, sample, incoming);
            foreach (var r in notify) Copier.Safe(r.RaiseDataAvailable);
        }
    }
}

namespace Rti.Dds.Domain
{
    using Rti.Dds.Core;

    public sealed class DomainParticipantFactory
    {
        public static DomainParticipantFactory Instance { get; } = new();
        public DomainParticipantFactoryQos Qos { get; set; } = new();

        public DomainParticipant? LookupParticipant(int domainId)
        {
            var bus = Bus.Get(domainId);
            lock (bus.Sync) return bus.Participants.FirstOrDefault();
        }

        /// <summary>Finds a participant by the name its QoS gives it.</summary>
        public DomainParticipant? LookupParticipant(string participantName)
        {
            foreach (var bus in Bus.Buses())
                lock (bus.Sync)
                    if (bus.Participants.FirstOrDefault(p => p.Name == participantName) is { } found) return found;
            return null;
        }

        /// <summary>Creates a participant on the domain's bus, enabled only if the factory QoS auto-enables.</summary>
        public DomainParticipant CreateParticipant(int domainId, DomainParticipantQos qos)
        {
            var bus = Bus.Get(domainId);
            var p = new DomainParticipant(bus, domainId, qos);
            lock (bus.Sync)
            {
                bus.Participants.Add(p);
                if (Qos.EntityFactory.AutoEnableCreatedEntities) p.SetEnabled();
            }
            return p;
        }
    }

    public class DomainParticipant : Entity
    {
        internal readonly Bus Home;
        internal readonly HashSet<InstanceHandle> Ignored = new();
        internal readonly List<ITopicSource> FilteredTopics = new();
        readonly List<string> _peers = new();

        internal DomainParticipant(Bus bus, int domainId, DomainParticipantQos qos) { Home = bus; DomainId = domainId; Qos = qos; }

        public DomainParticipantQos Qos { get; set; }
        public int DomainId { get; }
        internal string? Name => Qos?.ParticipantName.Name;
        internal override bool AutoEnableChildren => Qos?.EntityFactory.AutoEnableCreatedEntities ?? true;

        /// <summary>
        /// Does nothing here. In DDS this call manually asserts the participant's liveliness for
        /// writers that use manual-by-participant liveliness.
        /// </summary>
        public void AssertLiveliness() { }
        /// <summary>
        /// Peers are only recorded and nothing reads them. Connext, by contrast, contacts added
        /// peers for discovery.
        /// </summary>
        public void AddPeer(string peer) { lock (Home.Sync) if (!_peers.Contains(peer)) _peers.Add(peer); }
        public void RemovePeer(string peer) { lock (Home.Sync) _peers.Remove(peer); }
        public void IgnoreParticipant(in InstanceHandle h) => Ignore(h);
        public void IgnorePublication(in InstanceHandle h) => Ignore(h);
        public void IgnoreSubscription(in InstanceHandle h) => Ignore(h);
        public void IgnoreTopic(in InstanceHandle h) => Ignore(h);

        void Ignore(InstanceHandle h)
        {
            lock (Home.Sync) Ignored.Add(h);
            Home.Rematch();
        }

        public bool ContainsEntity(in InstanceHandle h)
        {
            var handle = h;
            lock (Home.Sync) return Descendants().Any(e => e.InstanceHandle == handle);
        }

        public void DisposeContainedEntities() => DisposeChildren();
        internal override void OnDisposeChildren() => FilteredTopics.Clear();
        internal override void OnDisposed() { FilteredTopics.Clear(); Home.Participants.Remove(this); }

        public ITopicDescription LookupTopicDescription(string topicName)
        {
            lock (Home.Sync) return FindTopic(topicName)!;
        }

        ITopicDescription? FindTopic(string name) =>
            Children.OfType<ITopicDescription>().Concat(FilteredTopics).FirstOrDefault(t => t.Name == name);

        public Publisher? LookupPublisher(string name)
        {
            lock (Home.Sync) return Children.OfType<Publisher>().FirstOrDefault(p => p.Qos?.PublisherName.Name == name);
        }

        public Subscriber? LookupSubscriber(string name)
        {
            lock (Home.Sync) return Children.OfType<Subscriber>().FirstOrDefault(s => s.Qos?.SubscriberName.Name == name);
        }

        /// <summary>Creates a topic; a topic of the same name and another type name elsewhere in the domain makes both inconsistent.</summary>
        public Topic<T> CreateTopic<T>(string topicName, string typeName, TopicQos qos)
        {
            var topic = new Topic<T>(topicName, typeName, qos);
            var events = new List<Action>();
            lock (Home.Sync)
            {
                if (FindTopic(topicName) != null) throw new DdsException($"Topic {topicName} already exists in this participant");
                foreach (var other in Home.Participants.SelectMany(p => p.Children.OfType<IAnyTopicEntity>()))
                    if (other.Name == topicName && other.TypeName != typeName) { events.Add(other.Inconsistent()); events.Add(((IAnyTopicEntity)topic).Inconsistent()); }
            }
            Adopt(topic);
            foreach (var e in events) Copier.Safe(e);
            return topic;
        }

        public ContentFilteredTopic<T> CreateContentFilteredTopic<T>(string name, Topic<T> relatedTopic, Filter filter)
        {
            ArgumentNullException.ThrowIfNull(relatedTopic);
            var cft = new ContentFilteredTopic<T>(name, relatedTopic, filter);
            lock (Home.Sync)
            {
                if (FindTopic(name) != null) throw new DdsException($"Topic {name} already exists in this participant");
                FilteredTopics.Add(cft);
            }
            return cft;
        }

        public Publisher CreatePublisher(PublisherQos qos) => Adopt(new Publisher(qos));
        public Subscriber CreateSubscriber(SubscriberQos qos) => Adopt(new Subscriber(qos));
    }
}
