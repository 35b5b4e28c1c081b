// STAND-IN for the RTI Connext DDS .NET API: subscribers, data readers, sample states and conditions.
using Omg.Dds.Core;
using Rti.Dds.Core;
using Rti.Dds.Core.Status;
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Topics;

#pragma warning disable CS0067 // status events that this in-process bus never raises still exist for callers to attach to
namespace Rti.Dds.Subscription
{
    [Flags] public enum SampleState { Read = 1, NotRead = 2, Any = 3 }
    [Flags] public enum ViewState { New = 1, NotNew = 2, Any = 3 }
    [Flags] public enum InstanceState { Alive = 1, NotAliveDisposed = 2, NotAliveNoWriters = 4, Any = 7 }

    /// <summary>The sample, view and instance states a condition accepts.</summary>
    public sealed class DataState
    {
        DataState(SampleState s, ViewState v, InstanceState i) { SampleState = s; ViewState = v; InstanceState = i; }
        internal SampleState SampleState { get; }
        internal ViewState ViewState { get; }
        internal InstanceState InstanceState { get; }
        public static DataState Any => With(SampleState.Any, ViewState.Any, InstanceState.Any);
        public static DataState With(SampleState s, ViewState v, InstanceState i) => new(s, v, i);
        internal bool Matches(Sample x) => (SampleState & x.SampleState) != 0 && (ViewState & x.ViewState) != 0 && (InstanceState & x.InstanceState) != 0;
    }

    /// <summary>A sample held by a reader, with its states.</summary>
    internal sealed class Sample
    {
        public required object Data;
        public SampleState SampleState = SampleState.NotRead;
        /// <summary>
        /// Receive sets this per writer, New for the first sample from each writer, and
        /// InstanceState below never leaves Alive in this stub; in DDS the view state is kept per
        /// instance, and the instance state turns not-alive when the instance is disposed or no
        /// writers remain.
        /// </summary>
        public ViewState ViewState;
        public InstanceState InstanceState = InstanceState.Alive;
    }

    public class ReadCondition
    {
        internal ReadCondition(AnyDataReader reader, DataState state) { Reader = reader; StateMask = state; }
        internal AnyDataReader Reader { get; }
        internal DataState StateMask { get; }
        internal virtual bool Matches(Sample x) => StateMask.Matches(x);
    }

    public class QueryCondition : ReadCondition
    {
        internal QueryCondition(AnyDataReader reader, DataState state, Query query) : base(reader, state) { Query = query; }
        internal Query Query { get; }
        internal override bool Matches(Sample x) => base.Matches(x) && Query.Matches(x.Data);
    }

    /// <summary>A query expression with its parameters; it is parsed and evaluated like a content filter.</summary>
    public sealed class Query(string expression, IEnumerable<string> parameters) : Rti.Dds.Topics.Filter(expression, parameters);

    /// <summary>Samples taken from a reader.</summary>
    public sealed class LoanedSamples<T> : IDisposable
    {
        readonly List<T> _data;
        internal LoanedSamples(List<T> data) { _data = data; }
        internal int Count => _data.Count;
        public IEnumerable<T> ValidData() => _data;
        /// <summary>
        /// Does nothing in this stub, since the taken samples are held in a plain list; in Connext,
        /// disposing returns the loan to the reader.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Chooses which samples a Take returns.</summary>
    public sealed class Selector<T>
    {
        readonly AnyDataReader _reader;
        readonly ReadCondition? _condition;
        readonly int _max;
        internal Selector(AnyDataReader reader, ReadCondition? condition = null, int max = int.MaxValue) { _reader = reader; _condition = condition; _max = max; }
        public Selector<T> WithCondition(ReadCondition condition) => new(_reader, condition, _max);
        public Selector<T> WithMaxSamples(int max) => new(_reader, _condition, max);
        public LoanedSamples<T> Take() => new(_reader.TakeCore(_condition, _max).Cast<T>().ToList());
    }

    public delegate void DataAvailableEventHandler(AnyDataReader reader);
    public delegate void SubscriptionMatchedEventHandler(AnyDataReader sender, SubscriptionMatchedStatus status);
    public delegate void RequestedDeadlineMissedEventHandler(AnyDataReader sender, RequestedDeadlineMissedStatus status);
    public delegate void RequestedIncompatibleQosEventHandler(AnyDataReader sender, RequestedIncompatibleQosStatus status);
    public delegate void SampleLostEventHandler(AnyDataReader sender, SampleLostStatus status);
    public delegate void SampleRejectedEventHandler(AnyDataReader sender, SampleRejectedStatus status);

    /// <summary>The untyped face of a data reader: it queues the samples delivered to it until they are taken.</summary>
    public abstract class AnyDataReader : Entity
    {
        readonly StatusEvent<SubscriptionMatchedEventHandler> _matched = new();
        readonly List<Sample> _samples = new();
        readonly HashSet<AnyDataWriter> _seenWriters = new();
        internal readonly HashSet<AnyDataWriter> Matched = new();
        internal int MatchedTotal;

        private protected AnyDataReader(ITopicSource source) { Source = source; }

        internal ITopicSource Source { get; }
        internal Entity Related => Source.Related;
        private protected abstract Type DataType { get; }

        public event DataAvailableEventHandler? DataAvailable;
        public event SubscriptionMatchedEventHandler SubscriptionMatched { add => _matched.Add(value); remove => _matched.Remove(value); }
        public event RequestedDeadlineMissedEventHandler? RequestedDeadlineMissed;
        public event RequestedIncompatibleQosEventHandler? RequestedIncompatibleQos;
        public event SampleLostEventHandler? SampleLost;
        public event SampleRejectedEventHandler? SampleRejected;

        internal void RaiseMatched(SubscriptionMatchedStatus s) => _matched.Raise(h => h(this, s));
        internal void RaiseDataAvailable() => DataAvailable?.Invoke(this);

        public Selector<object> SelectUntyped() => new(this);
        public LoanedSamples<object> TakeUntyped() => SelectUntyped().Take();

        public QueryCondition CreateQueryCondition(Query query, DataState state)
        {
            query.Parsed.Validate(DataType);
            return new(this, state, query);
        }

        public ReadCondition CreateReadCondition(DataState state) => new(this, state);

        /// <summary>Whether a sample of the matched topic is of this reader's type and passes its content filter.</summary>
        internal bool Wants(object sample) => DataType.IsInstanceOfType(sample) && Source.CurrentFilter?.Matches(sample) != false;

        /// <summary>Queues a delivered copy (the bus lock is held); the first sample from a writer is New.</summary>
        internal void Receive(object data, Outgoing from) =>
            _samples.Add(new Sample { Data = data, ViewState = _seenWriters.Add(from.Writer) ? ViewState.New : ViewState.NotNew });

        internal bool HasSamples { get { lock (Bus.Sync) return _samples.Count > 0; } }

        internal List<object> TakeCore(ReadCondition? condition, int max)
        {
            lock (Bus.Sync)
            {
                var taken = _samples.Where(s => condition?.Matches(s) != false).Take(Math.Max(max, 0)).ToList();
                foreach (var s in taken) { s.SampleState = SampleState.Read; _samples.Remove(s); }
                return taken.Select(s => s.Data).ToList();
            }
        }

        internal override void OnDisposed() => _samples.Clear();
    }

    public class DataReader<T> : AnyDataReader
    {
        internal DataReader(ITopicSource source, DataReaderQos qos) : base(source) { Qos = qos; }

        public DataReaderQos Qos { get; set; }
        public ITopicDescription TopicDescription => Source;
        public Selector<T> Select() => new(this);
        private protected override Type DataType => typeof(T);
    }

    public class Subscriber : Entity
    {
        int _access;

        internal Subscriber(SubscriberQos qos) { Qos = qos; }

        public SubscriberQos Qos { get; set; }
        public DomainParticipant DomainParticipant => Participant;
        internal override bool AutoEnableChildren => Qos?.EntityFactory.AutoEnableCreatedEntities ?? true;

        public DataReader<T>? LookupDataReader<T>(string topicName)
        {
            lock (Bus.Sync) return Children.OfType<DataReader<T>>().FirstOrDefault(r => r.TopicDescription.Name == topicName);
        }

        public DataReader<T> CreateDataReader<T>(Topic<T> topic, DataReaderQos qos) => Create<T>(topic, qos);
        public DataReader<T> CreateDataReader<T>(ContentFilteredTopic<T> topic, DataReaderQos qos) => Create<T>(topic, qos);

        /// <summary>Creates a reader of the topic's own sample type with default QoS.</summary>
        public AnyDataReader CreateDataReader(ITopicDescription topic) =>
            topic is ITopicSource source ? source.NewReader(this, null) : throw new DdsException($"Cannot create a reader on {topic?.Name}");

        DataReader<T> Create<T>(ITopicSource topic, DataReaderQos? qos)
        {
            ArgumentNullException.ThrowIfNull(topic);
            return Adopt(new DataReader<T>(topic, qos!));
        }

        public void DisposeContainedEntities() => DisposeChildren();

        /// <summary>Raises DataAvailable on this subscriber's readers that hold samples.</summary>
        public void NotifyDataReaders()
        {
            AnyDataReader[] readers;
            lock (Bus.Sync) readers = Children.OfType<AnyDataReader>().Where(r => r.Live).ToArray();
            foreach (var r in readers.Where(r => r.HasSamples)) Copier.Safe(r.RaiseDataAvailable);
        }

        /// <summary>
        /// The count is only checked by EndAccess and read nowhere else in this stub; in DDS, begin
        /// and end access bracket reads of coherent or ordered sets under group presentation.
        /// </summary>
        public void BeginAccess() { lock (Bus.Sync) _access++; }

        public void EndAccess()
        {
            lock (Bus.Sync)
            {
                if (_access == 0) throw new DdsException("EndAccess without BeginAccess");
                _access--;
            }
        }
    }
}
