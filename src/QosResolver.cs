/*
 * Resolves DDS QoS settings for participants, topics, publishers, subscribers, readers and writers
 * from one shared QosProvider, which is the library default until Initialize loads an XML source
 * from a URI. Each profile-taking getter uses the caller's profile if one is given, otherwise the
 * entity's default profile, otherwise the profile built from the library and profile names passed
 * to Initialize. When all of these are empty, it falls back to the provider's default QoS. Topic,
 * reader and writer getters also pass a topic name when one is given. GetProfile joins library and
 * profile names into one string, and the CreateDefault methods build fixed QoS without consulting
 * the provider.
 */
using Rti.Dds.Core;
using Rti.Dds.Core.Policy;
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;
using Omg.Dds.Core;
using Microsoft.Extensions.Logging;
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net;

public static class QosResolver
{
    /// <summary>
    /// Shared by every getter and replaced by Initialize, so ReloadProfiles and UnloadProfiles act
    /// on whichever provider is current.
    /// </summary>
    internal static Rti.Dds.Core.QosProvider Provider { get; set; } = Rti.Dds.Core.QosProvider.Default;

    private static readonly ILogger Logger = DefaultLoggerFactory.CreateLogger(nameof(QosResolver));
    private static void LogDebug(string message, params (string, object)[] properties)
        => Logger.Debug(nameof(QosResolver), message, properties: properties);
    private static void LogInfo(string message, params (string, object)[] properties)
        => Logger.Info(nameof(QosResolver), message, properties: properties);
    private static void LogWarn(string message, params (string, object)[] properties)
        => Logger.Warn(nameof(QosResolver), message, properties: properties);
    private static void LogError(string message, Exception ex, params (string, object)[] properties)
        => Logger.Error(nameof(QosResolver), message, ex, properties: properties);

    public const string DefaultPublisherName = "DefaultPublisher";
    public const string DefaultSubscriberName = "DefaultSubscriber";

    /// <summary>
    /// These defaults apply only when the caller passes an empty profile; an explicit profile
    /// always wins. One left empty reads the profile that Initialize gave with the current provider.
    /// </summary>
    public static string DefaultParticipantQosProfile { get => OrProviderProfile(field); set; } = DefaultQosProfile;
    public static string DefaultTopicQosProfile { get => OrProviderProfile(field); set; } = DefaultQosProfile;
    public static string DefaultSubscriberQosProfile { get => OrProviderProfile(field); set; } = DefaultQosProfile;
    public static string DefaultPublisherQosProfile { get => OrProviderProfile(field); set; } = DefaultQosProfile;
    public static string DefaultDataReaderQosProfile { get => OrProviderProfile(field); set; } = DefaultQosProfile;
    public static string DefaultDataWriterQosProfile { get => OrProviderProfile(field); set; } = DefaultQosProfile;
    public const string DefaultQosProfile = "";

    /// <summary>
    /// The "Library::Profile" that Initialize was given with the current provider, or empty; it
    /// lasts until Initialize replaces the provider.
    /// </summary>
    private static string ProviderProfile { get; set; } = DefaultQosProfile;
    /// <summary>
    /// Example: with ProviderProfile "Lib::Prof", an empty argument gives "Lib::Prof" and
    /// "Other::P" gives "Other::P"; with no profile from Initialize, an empty argument stays empty.
    /// </summary>
    private static string OrProviderProfile(string profile) => string.IsNullOrEmpty(profile) ? ProviderProfile : profile;

    /// <summary>
    /// Both parts are required: ("Lib", "Prof") gives "Lib::Prof", but ("Lib", "") or ("", "Prof")
    /// gives the empty profile, which the getters treat as a request for defaults.
    /// </summary>
    public static string GetProfile(string libraryName, string profileName) =>
        (!string.IsNullOrEmpty(libraryName) && !string.IsNullOrEmpty(profileName)) ? $"{libraryName}::{profileName}" : DefaultQosProfile;

    /// <summary>
    /// Initializes the QoS Provider with the specified QoS URI.
    /// </summary>
    /// <param name="qosUri">The URI to the qos XML file</param>
    /// <param name="libraryName">library name</param>
    /// <param name="profileName">profile name</param>
    /// <exception cref="ArgumentException">Thrown when the qosUri string is invalid</exception>
    public static void Initialize(
        string qosUri = DefaultQosProfile,
        string libraryName = DefaultQosProfile,
        string profileName = DefaultQosProfile)
    {
        // An empty URI resets both the provider and the remembered profile, so later empty-profile
        // lookups use the plain library defaults.
        if (string.IsNullOrEmpty(qosUri))
        {
            // Keep the default QosProvider
            Provider = Rti.Dds.Core.QosProvider.Default;
            ProviderProfile = DefaultQosProfile;
            return;
        }

        try
        {
            // ProviderProfile is assigned only after the new provider is built, so a failed
            // construction leaves both the old provider and its profile in place.
            Provider = new Rti.Dds.Core.QosProvider(Profile.Default.With(profile =>
            {
                profile.UrlProfile.Add(qosUri);
                profile.IgnoreUserProfile = true;
            }));
            // The combined profile name, when both parts are given, is the default of every entity
            // whose own default is empty, for as long as this provider is the current one.
            ProviderProfile = GetProfile(libraryName, profileName);
        }
        catch (UriFormatException ex)
        {
            LogError($"Invalid Qos Uri format", ex, ("Uri", qosUri));
            // A malformed URI becomes ArgumentException, with the previous provider still current.
            throw new ArgumentException("Invalid QoS URI format.", nameof(qosUri));
        }
        catch (DdsException ex)
        {
            // Other DDS errors are only logged; the call returns normally with the previous
            // provider and profile unchanged.
            LogError($"DDS Exception", ex, ("message", $"{ex.Message}"));
        }
    }

    /// <summary>
    /// Acts on the current Provider, so after a later Initialize it affects the new one.
    /// </summary>
    public static void ReloadProfiles()
    {
        Provider.ReloadProfiles();
    }
    public static void UnloadProfiles()
    {
        Provider.UnloadProfiles();
    }

    public static IEnumerable<string> GetLibraries() => Provider.GetQosProfileLibraries();

    public static IEnumerable<string> GetProfiles(string libraryName) =>
        Provider.GetQosProfiles(libraryName);

    public static IEnumerable<string> GetProfiles() =>
        Provider.GetQosProfiles();

    public static DomainParticipantQos GetDomainParticipantQos(string libraryName, string profileName)
    {
        return GetDomainParticipantQos(GetProfile(libraryName, profileName));
    }

    public static DomainParticipantQos GetDomainParticipantQos(string profile)
    {
        // Fetched before the try, so a failure here propagates; it is also the value returned when
        // the named profile cannot be loaded.
        var defaultQos = Provider.GetDomainParticipantQos();
        try
        {
            // An empty profile falls to DefaultParticipantQosProfile, which itself falls to
            // ProviderProfile; if that is empty too, the provider default fetched above stands.
            var profileName = string.IsNullOrEmpty(profile) ? DefaultParticipantQosProfile : profile;
            if (!string.IsNullOrEmpty(profileName))
            {
                defaultQos = Provider.GetDomainParticipantQos(profileName);
            }
        }
        catch (DdsException ex)
        {
            // Unlike the other getters here, a bad participant profile is logged and the default
            // QoS returned instead of throwing.
            LogError($"Get DomainParticipant Qos Failed", ex);
        }
        return defaultQos;
    }

    /// <summary>
    /// Skips the profile chain entirely and returns the provider's own default.
    /// </summary>
    public static DomainParticipantQos GetDomainParticipantQos()
    {
        return Provider.GetDomainParticipantQos();
    }

    public static TopicQos GetTopicQos(
        string topicName,
        string libraryName,
        string profileName)
    {
        // https://community.rti.com/static/documentation/connext-dds/7.2.0/doc/api/connext_dds/api_cpp2/group__DDSTopicQosModule.html#ga44f68877d021b74fa7148f76bf2b1d40
        var profile = GetProfile(libraryName, profileName);
        return GetTopicQos(topicName, profile);
    }

    public static TopicQos GetTopicQos(
        string topicName,
        string profile = DefaultQosProfile)
    {
        var profileName = string.IsNullOrEmpty(profile) ? DefaultTopicQosProfile : profile;

        if (!string.IsNullOrEmpty(profileName))
        {
            // Four cases: a profile and a topic name use the profile's topic-name variant, a
            // profile alone uses the profile, a topic name alone uses the provider default for
            // that name, and neither returns the plain default.
            return string.IsNullOrEmpty(topicName) ?
                Provider.GetTopicQos(profileName) :
                Provider.GetTopicQosWithTopicName(profileName, topicName);
        }
        return string.IsNullOrEmpty(topicName) ?
            Provider.GetTopicQos() :
            Provider.GetTopicQosWithTopicName(topicName);
    }

    public static TopicQos GetTopicQos()
    {
        return Provider.GetTopicQos();
    }

    public static PublisherQos GetPublisherQos(string libraryName, string profileName)
    {
        // https://community.rti.com/static/documentation/connext-dds/7.2.0/doc/api/connext_dds/api_cpp2/group__DDSPublisherQosModule.html
        return GetPublisherQos(GetProfile(libraryName, profileName));
    }

    /// <summary>
    /// Built from PublisherQos.Default rather than Provider, so loaded XML profiles do not affect
    /// it; entities are auto-enabled, the name is DefaultPublisherName, and presentation is per
    /// instance with coherent and ordered access off.
    /// </summary>
    public static PublisherQos CreateDefaultPublisherQos()
    {
        // https://community.rti.com/static/documentation/connext-dds/7.2.0/doc/api/connext_dds/api_cpp2/group__DDSPublisherQosModule.html#ga44f68877d021b74fa7148f76bf2b1d40									
        return PublisherQos.Default
            .WithEntityFactory(EntityFactory.AutoEnable)
            .WithPublisherName(builder => builder.Name = DefaultPublisherName)
            .WithPresentation(builder =>
            {
                builder.AccessScope = PresentationAccessScopeKind.Instance;
                builder.CoherentAccess = false;
                builder.OrderedAccess = false;
            }); 
    }

    public static PublisherQos GetPublisherQos(string profile = DefaultQosProfile)
    {
        var profileName = string.IsNullOrEmpty(profile) ? DefaultPublisherQosProfile : profile;
        // Used by PublisherInstance.GetEntityQos; a non-empty name goes straight to the provider,
        // and nothing here catches an error for an unknown profile.
        return !string.IsNullOrEmpty(profileName) ? Provider.GetPublisherQos(profileName) : Provider.GetPublisherQos();
    }

    public static SubscriberQos GetSubscriberQos(string libraryName, string profileName)
    {
        // https://community.rti.com/static/documentation/connext-dds/7.2.0/doc/api/connext_dds/api_cpp2/group__DDSSubscriberQosModule.html#ga44f68877d021b74fa7148f76bf2b1d40
        return GetSubscriberQos(GetProfile(libraryName, profileName));
    }

    /// <summary>
    /// Subscriber counterpart of CreateDefaultPublisherQos with the same settings, named
    /// DefaultSubscriberName.
    /// </summary>
    public static SubscriberQos CreateDefaultSubscriberQos()
    {
        return SubscriberQos.Default
            .WithEntityFactory(EntityFactory.AutoEnable)
            .WithSubscriberName(builder => builder.Name = DefaultSubscriberName)
            .WithPresentation(builder =>
            {
                builder.AccessScope = PresentationAccessScopeKind.Instance;
                builder.CoherentAccess = false;
                builder.OrderedAccess = false;
            });
    }

    /// <summary>
    /// Unlike GetPublisherQos, this has no default argument, so callers must pass a profile,
    /// possibly empty.
    /// </summary>
    public static SubscriberQos GetSubscriberQos(string profile)
    {
        var profileName = string.IsNullOrEmpty(profile) ? DefaultSubscriberQosProfile : profile;
        return !string.IsNullOrEmpty(profileName) ? Provider.GetSubscriberQos(profileName) : Provider.GetSubscriberQos();
    }

    public static DataReaderQos GetDataReaderQos(
        string topicName,
        string libraryName,
        string profileName)
    {
        // https://community.rti.com/static/documentation/connext-dds/7.2.0/doc/api/connext_dds/api_cpp2/group__DDSDataReaderQosModule.html#ga44f68877d021b74fa7148f76bf2b1d40
        var profile = GetProfile(libraryName, profileName);
        return GetDataReaderQos(topicName, profile);
    }

    public static DataReaderQos GetDataReaderQos(
        string topicName,
        string profile = DefaultQosProfile)
    {
        // Same four-way choice as GetTopicQos, starting from DefaultDataReaderQosProfile.
        var profileName = string.IsNullOrEmpty(profile) ? DefaultDataReaderQosProfile : profile;
        if (!string.IsNullOrEmpty(profileName))
        {
            return string.IsNullOrEmpty(topicName) ? Provider.GetDataReaderQos(profileName) : Provider.GetDataReaderQosWithTopicName(profileName, topicName);
        }
        return string.IsNullOrEmpty(topicName) ? Provider.GetDataReaderQos() : Provider.GetDataReaderQosWithTopicName(topicName);
    }

    /// <summary>
    /// Ignores every default profile and ProviderProfile and returns the provider's own default.
    /// </summary>
    public static DataReaderQos GetDataReaderQos() => Provider.GetDataReaderQos();

    public static DataWriterQos GetDataWriterQos(
        string topicName,
        string libraryName,
        string profileName)
    {
        // https://community.rti.com/static/documentation/connext-dds/7.2.0/doc/api/connext_dds/api_cpp2/group__DDSDataWriterQosModule.html#ga44f68877d021b74fa7148f76bf2b1d40																	
        var profile = GetProfile(libraryName, profileName);
        return GetDataWriterQos(topicName, profile);
    }

    public static DataWriterQos GetDataWriterQos(
        string topicName,
        string profile = DefaultQosProfile)
    {
        // Same resolution as the reader getter, using DefaultDataWriterQosProfile; for example,
        // profile "" and topic "Temp" with no defaults set calls
        // GetDataWriterQosWithTopicName("Temp").
        var profileName = string.IsNullOrEmpty(profile) ? DefaultDataWriterQosProfile : profile;
        if (!string.IsNullOrEmpty(profileName))
        {
            return string.IsNullOrEmpty(topicName) ? Provider.GetDataWriterQos(profileName) :
                Provider.GetDataWriterQosWithTopicName(profileName, topicName);
        }
        return string.IsNullOrEmpty(topicName) ? Provider.GetDataWriterQos() : Provider.GetDataWriterQosWithTopicName(topicName);
    }

    /// <summary>
    /// Ignores every default profile and ProviderProfile and returns the provider's own default.
    /// </summary>
    public static DataWriterQos GetDataWriterQos() => Provider.GetDataWriterQos();
}
