// STAND-IN for the RTI Connext DDS .NET API: immutable QoS values, and the QosProvider that loads them
// from XML QoS profile files.
#nullable enable
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DdsException = Omg.Dds.Core.DdsException;

namespace Rti.Dds.Core
{
    using Rti.Dds.Core.Policy;
    using Rti.Dds.Domain;
    using Rti.Dds.Publication;
    using Rti.Dds.Subscription;
    using Rti.Dds.Topics;

    /// <summary>
    /// QoS libraries and profiles loaded from XML files named by path or file:// URI:
    /// &lt;dds&gt;&lt;qos_library name&gt;&lt;qos_profile name&gt; holding the *_qos elements; profiles are named "Library::Profile".
    /// </summary>
    public class QosProvider
    {
        private sealed record Entry(string Kind, string? TopicFilter, object Qos);
        private sealed record LoadedProfile(string Library, string Name, Entry[] Entries)
        {
            public string FullName { get; } = $"{Library}::{Name}";
        }
        private sealed record State(string[] Libraries, LoadedProfile[] Profiles);

        /// <summary>Built-in defaults only; loads no file.</summary>
        public static QosProvider Default { get; } = new(Array.Empty<string>(), "");

        private readonly string[] files;
        private readonly string defaultProfile;
        private volatile State state = new(Array.Empty<string>(), Array.Empty<LoadedProfile>());

        /// <summary>Loads the file at <paramref name="uri"/>; <paramref name="profile"/> ("Lib::Prof" or "") serves the parameterless Get…Qos.</summary>
        public QosProvider(string uri, string profile) : this(new[] { uri }, profile) { }

        /// <summary>Loads the files of <see cref="Policy.Profile.UrlProfile"/>; no default profile.</summary>
        public QosProvider(Profile profile) : this(profile.UrlProfile, "") { }

        private QosProvider(IEnumerable<string> uris, string profile)
        {
            files = uris.Select(ToPath).ToArray();
            defaultProfile = profile ?? "";
            ReloadProfiles();
        }

        /// <summary>A string with "://" is a URI (UriFormatException when malformed) and must be file://; anything else is a path.</summary>
        private static string ToPath(string uri)
        {
            if (!uri.Contains("://")) return uri;
            var parsed = new Uri(uri);
            return parsed.IsFile ? parsed.LocalPath : throw new DdsException($"Unsupported QoS URI scheme: {parsed.Scheme}");
        }

        /// <summary>Reads the files again, replacing what was loaded.</summary>
        public void ReloadProfiles()
        {
            var libraries = new List<string>();
            var profiles = new List<LoadedProfile>();
            foreach (var file in files)
            {
                XElement root;
                try { root = XDocument.Load(file).Root!; }
                catch (Exception ex) when (ex is IOException or XmlException or UnauthorizedAccessException)
                {
                    throw new DdsException($"Cannot load QoS file {file}: {ex.Message}", ex);
                }
                if (root.Name.LocalName != "dds") throw new DdsException($"QoS file {file} has no <dds> root");
                foreach (var library in root.Elements("qos_library"))
                {
                    var libraryName = NameOf(library);
                    if (!libraries.Contains(libraryName)) libraries.Add(libraryName);
                    // Profiles are read flat: a base_name attribute is never followed, so one
                    // profile never inherits QoS from another here, unlike Connext, where
                    // base_name does that; any element of a profile that ParseQos does not know is
                    // dropped.
                    profiles.AddRange(library.Elements("qos_profile").Select(p => new LoadedProfile(libraryName, NameOf(p),
                        p.Elements().Select(e => ParseQos(e) is { } qos ? new Entry(e.Name.LocalName, (string?)e.Attribute("topic_filter"), qos) : null)
                            .OfType<Entry>().ToArray())));
                }
            }
            state = new State(libraries.ToArray(), profiles.ToArray());
        }

        /// <summary>Forgets every loaded profile; the built-in defaults remain.</summary>
        public void UnloadProfiles() => state = new State(Array.Empty<string>(), Array.Empty<LoadedProfile>());

        public IEnumerable<string> GetQosProfileLibraries() => state.Libraries;

        /// <summary>The profile names (without library) of <paramref name="library"/>.</summary>
        public IEnumerable<string> GetQosProfiles(string library)
        {
            var current = state;
            if (!current.Libraries.Contains(library)) throw new DdsException($"QoS library not found: {library}");
            return current.Profiles.Where(p => p.Library == library).Select(p => p.Name).ToArray();
        }

        /// <summary>Every loaded profile as "Library::Profile".</summary>
        public IEnumerable<string> GetQosProfiles() => state.Profiles.Select(p => p.FullName).ToArray();

        public DomainParticipantQos GetDomainParticipantQos() => Get<DomainParticipantQos>(null, "participant_qos", null);
        public DomainParticipantQos GetDomainParticipantQos(string profile) => Get<DomainParticipantQos>(profile, "participant_qos", null);
        public TopicQos GetTopicQos() => Get<TopicQos>(null, "topic_qos", null);
        public TopicQos GetTopicQos(string profile) => Get<TopicQos>(profile, "topic_qos", null);
        public TopicQos GetTopicQosWithTopicName(string profile, string topicName) => Get<TopicQos>(profile, "topic_qos", topicName);
        public TopicQos GetTopicQosWithTopicName(string topicName) => Get<TopicQos>(null, "topic_qos", topicName);
        public PublisherQos GetPublisherQos() => Get<PublisherQos>(null, "publisher_qos", null);
        public PublisherQos GetPublisherQos(string profile) => Get<PublisherQos>(profile, "publisher_qos", null);
        public SubscriberQos GetSubscriberQos() => Get<SubscriberQos>(null, "subscriber_qos", null);
        public SubscriberQos GetSubscriberQos(string profile) => Get<SubscriberQos>(profile, "subscriber_qos", null);
        public DataReaderQos GetDataReaderQos() => Get<DataReaderQos>(null, "datareader_qos", null);
        public DataReaderQos GetDataReaderQos(string profile) => Get<DataReaderQos>(profile, "datareader_qos", null);
        public DataReaderQos GetDataReaderQosWithTopicName(string profile, string topicName) => Get<DataReaderQos>(profile, "datareader_qos", topicName);
        public DataReaderQos GetDataReaderQosWithTopicName(string topicName) => Get<DataReaderQos>(null, "datareader_qos", topicName);
        public DataWriterQos GetDataWriterQos() => Get<DataWriterQos>(null, "datawriter_qos", null);
        public DataWriterQos GetDataWriterQos(string profile) => Get<DataWriterQos>(profile, "datawriter_qos", null);
        public DataWriterQos GetDataWriterQosWithTopicName(string profile, string topicName) => Get<DataWriterQos>(profile, "datawriter_qos", topicName);
        public DataWriterQos GetDataWriterQosWithTopicName(string topicName) => Get<DataWriterQos>(null, "datawriter_qos", topicName);

        /// <summary>
        /// A null profile means the default profile if it is loaded, else built-in defaults; a named profile must exist.
        /// With a topic name the first element whose topic_filter matches wins, else the one without a filter.
        /// </summary>
        private T Get<T>(string? profile, string kind, string? topicName) where T : class, new()
        {
            var profiles = state.Profiles;
            // Only the profile given to the constructor serves as the default; an is_default_qos
            // attribute in the XML is not read here, though Connext uses it to choose the default
            // profile.
            var found = profile is null
                ? profiles.FirstOrDefault(p => p.FullName == defaultProfile)
                : profiles.FirstOrDefault(p => p.FullName == profile) ?? throw new DdsException($"QoS profile not found: {profile}");
            var entries = found?.Entries.Where(e => e.Kind == kind).ToArray() ?? Array.Empty<Entry>();
            var entry = (topicName is null ? null : entries.FirstOrDefault(e => e.TopicFilter is { } f && Matches(f, topicName)))
                ?? entries.FirstOrDefault(e => e.TopicFilter is null);
            return entry?.Qos as T ?? new T();
        }

        private static bool Matches(string filter, string topicName) =>
            Regex.IsMatch(topicName, "^" + Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");

        private static string NameOf(XElement e) =>
            (string?)e.Attribute("name") is { Length: > 0 } name ? name : throw new DdsException($"<{e.Name.LocalName}> without a name");

        /// <summary>
        /// Only entity_factory, the entity name and presentation are read, and only for
        /// participant, publisher and subscriber; every other policy, and all of topic_qos,
        /// datawriter_qos and datareader_qos, comes back as default values, whereas Connext parses
        /// every policy such an element holds.
        /// </summary>
        private static object? ParseQos(XElement e) => e.Name.LocalName switch
        {
            "participant_qos" => new DomainParticipantQos { EntityFactory = ParseEntityFactory(e), ParticipantName = ParseName(e, "participant_name") },
            "publisher_qos" => new PublisherQos { EntityFactory = ParseEntityFactory(e), PublisherName = ParseName(e, "publisher_name"), Presentation = ParsePresentation(e) },
            "subscriber_qos" => new SubscriberQos { EntityFactory = ParseEntityFactory(e), SubscriberName = ParseName(e, "subscriber_name"), Presentation = ParsePresentation(e) },
            "topic_qos" => new TopicQos(),
            "datawriter_qos" => new DataWriterQos(),
            "datareader_qos" => new DataReaderQos(),
            _ => null,
        };

        private static EntityFactory ParseEntityFactory(XElement qos) =>
            qos.Element("entity_factory")?.Element("autoenable_created_entities") is { } v
                ? EntityFactory.Default.WithAutoEnableCreatedEntities(ParseBool(v)) : EntityFactory.Default;

        private static EntityName ParseName(XElement qos, string element) =>
            new() { Name = qos.Element(element)?.Element("name")?.Value.Trim() ?? "" };

        private static Presentation ParsePresentation(XElement qos)
        {
            var p = qos.Element("presentation");
            return new Presentation
            {
                AccessScope = p?.Element("access_scope") is { } s ? ParseScope(s) : PresentationAccessScopeKind.Instance,
                CoherentAccess = p?.Element("coherent_access") is { } c && ParseBool(c),
                OrderedAccess = p?.Element("ordered_access") is { } o && ParseBool(o),
            };
        }

        private static bool ParseBool(XElement e) => e.Value.Trim().ToUpperInvariant() switch
        {
            "TRUE" or "1" or "DDS_BOOLEAN_TRUE" => true,
            "FALSE" or "0" or "DDS_BOOLEAN_FALSE" => false,
            var v => throw new DdsException($"<{e.Name.LocalName}>: not a boolean: {v}"),
        };

        private static PresentationAccessScopeKind ParseScope(XElement e) => e.Value.Trim().ToUpperInvariant().Replace("DDS_", "") switch
        {
            "INSTANCE_PRESENTATION_QOS" => PresentationAccessScopeKind.Instance,
            "TOPIC_PRESENTATION_QOS" => PresentationAccessScopeKind.Topic,
            "GROUP_PRESENTATION_QOS" => PresentationAccessScopeKind.Group,
            "HIGHEST_OFFERED_PRESENTATION_QOS" => PresentationAccessScopeKind.HighestOffered,
            var v => throw new DdsException($"<access_scope>: unknown value {v}"),
        };
    }
}

namespace Rti.Dds.Core.Policy
{
    /// <summary>Whether entities are enabled as they are created.</summary>
    public sealed record EntityFactory
    {
        public bool AutoEnableCreatedEntities { get; private init; } = true;
        public static EntityFactory Default { get; } = new();
        public static EntityFactory AutoEnable { get; } = new();
        public EntityFactory WithAutoEnableCreatedEntities(bool on) => this with { AutoEnableCreatedEntities = on };
    }

    public enum PresentationAccessScopeKind { Instance, Topic, Group, HighestOffered }

    /// <summary>Presentation policy of publishers and subscribers.</summary>
    public sealed record Presentation
    {
        public PresentationAccessScopeKind AccessScope { get; internal init; }
        public bool CoherentAccess { get; internal init; }
        public bool OrderedAccess { get; internal init; }

        internal Presentation With(Action<PresentationBuilder> build)
        {
            var b = new PresentationBuilder { AccessScope = AccessScope, CoherentAccess = CoherentAccess, OrderedAccess = OrderedAccess };
            build(b);
            return new() { AccessScope = b.AccessScope, CoherentAccess = b.CoherentAccess, OrderedAccess = b.OrderedAccess };
        }
    }

    public sealed class PresentationBuilder
    {
        public PresentationAccessScopeKind AccessScope { get; set; }
        public bool CoherentAccess { get; set; }
        public bool OrderedAccess { get; set; }
    }

    /// <summary>Name policy (ParticipantName / PublisherName / SubscriberName).</summary>
    public sealed record EntityName
    {
        public string Name { get; internal init; } = "";

        internal EntityName With(Action<EntityNameBuilder> build)
        {
            var b = new EntityNameBuilder { Name = Name };
            build(b);
            return new() { Name = b.Name };
        }
    }

    public sealed class EntityNameBuilder { public string Name { get; set; } = ""; }

    /// <summary>Where a QosProvider finds its profile files.</summary>
    public sealed class Profile
    {
        private Profile(IReadOnlyList<string> urlProfile, bool ignoreUserProfile) { UrlProfile = urlProfile; IgnoreUserProfile = ignoreUserProfile; }
        public static Profile Default { get; } = new(Array.Empty<string>(), false);
        public IReadOnlyList<string> UrlProfile { get; }
        /// <summary>
        /// Stored only: the QosProvider built from a Profile reads just UrlProfile, so this stub
        /// loads no user profile file whether this is set or not; in Connext, setting it skips the
        /// USER_QOS_PROFILES.xml file that would otherwise be loaded.
        /// </summary>
        public bool IgnoreUserProfile { get; }

        public Profile With(Action<ProfileBuilder> build)
        {
            var b = new ProfileBuilder { IgnoreUserProfile = IgnoreUserProfile };
            foreach (var url in UrlProfile) b.UrlProfile.Add(url);
            build(b);
            return new(b.UrlProfile.ToArray(), b.IgnoreUserProfile);
        }
    }

    public sealed class ProfileBuilder
    {
        public IList<string> UrlProfile { get; } = new List<string>();
        public bool IgnoreUserProfile { get; set; }
    }
}

namespace Rti.Dds.Domain
{
    using Rti.Dds.Core.Policy;

    public sealed record DomainParticipantQos
    {
        public EntityFactory EntityFactory { get; internal init; } = EntityFactory.Default;
        public EntityName ParticipantName { get; internal init; } = new();
    }

    public sealed record DomainParticipantFactoryQos
    {
        public EntityFactory EntityFactory { get; private init; } = EntityFactory.Default;
        public DomainParticipantFactoryQos WithEntityFactory(EntityFactory f) => this with { EntityFactory = f };
    }
}

namespace Rti.Dds.Topics
{
    /// <summary>Holds no policy that the library reads.</summary>
    public sealed record TopicQos;
}

namespace Rti.Dds.Publication
{
    using Rti.Dds.Core.Policy;

    /// <summary>Holds no policy that the library reads.</summary>
    public sealed record DataWriterQos;

    public sealed record PublisherQos
    {
        public static PublisherQos Default { get; } = new();
        public EntityFactory EntityFactory { get; internal init; } = EntityFactory.Default;
        public EntityName PublisherName { get; internal init; } = new();
        public Presentation Presentation { get; internal init; } = new();
        public PublisherQos WithEntityFactory(EntityFactory f) => this with { EntityFactory = f };
        public PublisherQos WithPublisherName(Action<EntityNameBuilder> build) => this with { PublisherName = PublisherName.With(build) };
        public PublisherQos WithPresentation(Action<PresentationBuilder> build) => this with { Presentation = Presentation.With(build) };
    }
}

namespace Rti.Dds.Subscription
{
    using Rti.Dds.Core.Policy;

    /// <summary>Holds no policy that the library reads.</summary>
    public sealed record DataReaderQos;

    public sealed record SubscriberQos
    {
        public static SubscriberQos Default { get; } = new();
        public EntityFactory EntityFactory { get; internal init; } = EntityFactory.Default;
        public EntityName SubscriberName { get; internal init; } = new();
        public Presentation Presentation { get; internal init; } = new();
        public SubscriberQos WithEntityFactory(EntityFactory f) => this with { EntityFactory = f };
        public SubscriberQos WithSubscriberName(Action<EntityNameBuilder> build) => this with { SubscriberName = SubscriberName.With(build) };
        public SubscriberQos WithPresentation(Action<PresentationBuilder> build) => this with { Presentation = Presentation.With(build) };
    }
}
