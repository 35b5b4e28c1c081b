// STAND-IN for the RTI Connext DDS .NET API: topics, content-filtered topics and filters.
using Omg.Dds.Core;
using Rti.Dds.Core;
using Rti.Dds.Core.Status;
using Rti.Dds.Domain;
using Rti.Dds.Subscription;

namespace Rti.Dds.Topics
{
    public interface ITopicDescription { string Name { get; } string TypeName { get; } }
    public delegate void InconsistentTopicEventHandler(IAnyTopic sender, InconsistentTopicStatus status);
    public interface IAnyTopic : ITopicDescription { event InconsistentTopicEventHandler InconsistentTopic; }

    /// <summary>What a reader can be created on: a topic or a content-filtered topic.</summary>
    internal interface ITopicSource : ITopicDescription
    {
        Entity Related { get; }
        Filter? CurrentFilter { get; }
        AnyDataReader NewReader(Subscriber subscriber, DataReaderQos? qos);
    }

    internal interface IAnyTopicEntity : ITopicDescription { Action Inconsistent(); }

    /// <summary>A filter expression with its parameters; the expression is parsed here, so a malformed one throws.</summary>
    public class Filter
    {
        internal readonly Expr Parsed;
        public Filter(string expression) : this(expression, Array.Empty<string>()) { }
        public Filter(string expression, IEnumerable<string> parameters)
        {
            Parsed = Expr.Parse(expression);
            Expression = expression;
            Parameters = parameters.ToArray();
        }
        /// <summary>
        /// Expression and Parameters are internal in this stub, whereas the Connext Filter exposes
        /// them as public properties.
        /// </summary>
        internal string Expression { get; }
        internal IReadOnlyList<string> Parameters { get; }
        internal bool Matches(object sample) => Parsed.Matches(sample, Parameters);
    }

    public class Topic<T> : Entity, IAnyTopic, ITopicSource, IAnyTopicEntity
    {
        readonly StatusEvent<InconsistentTopicEventHandler> _inconsistent = new();
        int _inconsistentTotal;

        internal Topic(string name, string typeName, TopicQos qos) { Name = name; TypeName = typeName; Qos = qos; }

        public string Name { get; }
        public string TypeName { get; }
        public TopicQos Qos { get; set; }
        public DomainParticipant DomainParticipant => Participant;
        public event InconsistentTopicEventHandler InconsistentTopic { add => _inconsistent.Add(value); remove => _inconsistent.Remove(value); }

        Action IAnyTopicEntity.Inconsistent()
        {
            var s = new InconsistentTopicStatus(++_inconsistentTotal, 1);
            return () => _inconsistent.Raise(h => h(this, s));
        }

        Entity ITopicSource.Related => this;
        Filter? ITopicSource.CurrentFilter => null;
        AnyDataReader ITopicSource.NewReader(Subscriber s, DataReaderQos? qos) => s.CreateDataReader(this, qos!);
    }

    public abstract class AnyContentFilteredTopic { }

    /// <summary>A topic whose readers receive only the samples of the related topic that pass the current filter.</summary>
    public class ContentFilteredTopic<T> : AnyContentFilteredTopic, ITopicDescription, IDisposable, ITopicSource
    {
        Filter _filter = null!;

        internal ContentFilteredTopic(string name, Topic<T> related, Filter filter) { Name = name; RelatedTopic = related; Filter = filter; }

        public string Name { get; }
        public string TypeName => RelatedTopic.TypeName;
        internal Topic<T> RelatedTopic { get; }
        public DomainParticipant DomainParticipant => RelatedTopic.DomainParticipant;

        public Filter Filter
        {
            get => _filter;
            set { ArgumentNullException.ThrowIfNull(value); value.Parsed.Validate(typeof(T)); _filter = value; }
        }

        public IEnumerable<string> FilterParameters { get => _filter.Parameters; set => _filter = new Filter(_filter.Expression, value); }

        public void Dispose()
        {
            var p = RelatedTopic.DomainParticipant;
            lock (p.Home.Sync) p.FilteredTopics.Remove(this);
        }

        Entity ITopicSource.Related => RelatedTopic;
        Filter? ITopicSource.CurrentFilter => _filter;
        AnyDataReader ITopicSource.NewReader(Subscriber s, DataReaderQos? qos) => s.CreateDataReader(this, qos!);
    }
}
