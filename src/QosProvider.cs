using System.Diagnostics.CodeAnalysis;

using Rti.Dds.Core;
using Rti.Dds.Core.Policy;
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;

namespace ElviLor.Enc.Net;

/// <summary>
/// Static wrapper over a single shared provider; every lookup reads Provider, so Initialize changes
/// the result of all later calls process-wide.
/// </summary>
public static class QosProvider
{
    /// <summary>
    /// ENC 전용 기본 Publisher 이름
    /// </summary>
    public const string DefaultPublisherName = "DefaultPublisher";

    /// <summary>
    /// ENC 전용 기본 Subscriber 이름
    /// </summary>
    public const string DefaultSubscriberName = "DefaultSubscriber";

    /// <summary>
    /// 지정된 라이브러리명과 프로필명으로 Qos 프로파일명을 가져옵니다.
    /// </summary>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로필명</param>
    /// <returns>"라이브러리명::프로필명" 형식의 프로파일명, 둘 중 하나가 비어 있으면 빈 문자열</returns>
    public static string GetProfile(string libraryName, string profileName)
    {
        // Both parts are required; with either empty the result is "", which every lookup below
        // treats as "use the provider default". Example: "Lib" and "Prof" give "Lib::Prof".
        if (!string.IsNullOrEmpty(libraryName) && !string.IsNullOrEmpty(profileName))
            return libraryName + "::" + profileName;

        // Callers rely on the empty string, not null, to select the default branches.
        return "";
    }

    /// <summary>
    /// With no qosUri the library and profile names are ignored and the default provider is used.
    /// </summary>
    public static void Initialize(string qosUri = "", string libraryName = "", string profileName = "")
    {
        if (string.IsNullOrEmpty(qosUri))
        {
            Provider = Rti.Dds.Core.QosProvider.Default;
        }
        else
        {
            // Here an empty library or profile name yields "", so the provider is created with no
            // default profile.
            var profile = GetProfile(libraryName, profileName);
            // This replaces the shared provider, so entities created afterwards take their Qos
            // from the new file; Qos values already taken are not affected.
            Provider = new Rti.Dds.Core.QosProvider(qosUri, profile);
        }
    }

    public static void ReloadProfiles()
    {
        // Acts on whichever provider is current, including the shared default one when Initialize
        // was never called with a file.
        Provider.ReloadProfiles();
    }

    public static void UnloadProfiles()
    {
        // After unloading, the profile lookups below go through the same provider with no loaded
        // profiles.
        Provider.UnloadProfiles();
    }

    public static IEnumerable<string> GetLibraries() =>
        Provider.GetQosProfileLibraries();

    public static IEnumerable<string> GetProfiles(string libraryName) =>
        Provider.GetQosProfiles(libraryName);

    public static IEnumerable<string> GetProfiles() =>
        Provider.GetQosProfiles();

    /// <summary>
    /// 기본 Publisher의 DDS QoS를 생성합니다.
    /// </summary>
    /// <returns>Qos 정책</returns>
    public static PublisherQos CreateDefaultPublisherQos()
        => PublisherQos.Default
        .WithEntityFactory(EntityFactory.AutoEnable)
        .WithPublisherName(builder => builder.Name = DefaultPublisherName)
        .WithPresentation(builder =>
        {
            // Instance scope with coherent and ordered access off; the default publisher and
            // subscriber below use the same presentation values, which keeps them matching.
            builder.AccessScope = PresentationAccessScopeKind.Instance;
            builder.CoherentAccess = false;
            builder.OrderedAccess = false;
        });

    /// <summary>
    /// 기본 Subscriber의 DDS QoS를 생성합니다.
    /// </summary>
    /// <returns>Qos 정책</returns>
    public static SubscriberQos CreateDefaultSubscriberQos()
        => SubscriberQos.Default
        .WithEntityFactory(EntityFactory.AutoEnable)
        .WithSubscriberName(builder => builder.Name = DefaultSubscriberName)
        .WithPresentation(builder =>
        {
            // Kept the same as the publisher presentation above.
            builder.AccessScope = PresentationAccessScopeKind.Instance;
            builder.CoherentAccess = false;
            builder.OrderedAccess = false;
        });

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DomainParticipantQos"/>를 조회합니다.
    /// </summary>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로파일명</param>
    /// <returns>DomainParticipantQos</returns>
    public static DomainParticipantQos GetDomainParticipantQos(string libraryName, string profileName)
        => GetDomainParticipantQos(GetProfile(libraryName, profileName));

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DomainParticipantQos"/>를 조회합니다.
    /// </summary>
    /// <param name="profile">프로파일명</param>
    /// <returns>DomainParticipantQos</returns>
    public static DomainParticipantQos GetDomainParticipantQos(string profile)
    {
        // An empty profile falls through to the provider's default participant Qos.
        if (!string.IsNullOrEmpty(profile))
        {
            return Provider.GetDomainParticipantQos(profile);
        }

        return GetDomainParticipantQos();
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DomainParticipantQos"/>를 조회합니다.
    /// </summary>
    /// <returns>DomainParticipantQos</returns>
    public static DomainParticipantQos GetDomainParticipantQos()
        => Provider.GetDomainParticipantQos();

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="TopicQos"/>를 조회합니다.
    /// </summary>
    /// <param name="topicName">토픽명 (공란 가능)</param>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로파일명</param>
    /// <returns>TopicQos</returns>
    public static TopicQos GetTopicQos(
        string topicName,
        string libraryName, string profileName)
    {
        // An empty library or profile name makes the profile "", so the topic Qos comes from the
        // default profile.
        var profile = GetProfile(libraryName, profileName);
        return GetTopicQos(topicName, profile);
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="TopicQos"/>를 조회합니다.
    /// </summary>
    /// <param name="topicName">토픽명 (공란 가능</param>
    /// <param name="profile">프로파일명</param>
    /// <returns>TopicQos</returns>
    public static TopicQos GetTopicQos(
        string topicName,
        string profile = "")
    {
        // Four cases: with a profile, the topic name selects the per-topic Qos inside that
        // profile; without one, the default profile is used the same way.
        if (!string.IsNullOrEmpty(profile))
        {
            return string.IsNullOrEmpty(topicName)
                ? Provider.GetTopicQos(profile)
                : Provider.GetTopicQosWithTopicName(profile, topicName);
        }
        else
        {
            return string.IsNullOrEmpty(topicName)
                ? Provider.GetTopicQos()
                : Provider.GetTopicQosWithTopicName(topicName);
        }
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="TopicQos"/>를 조회합니다.
    /// </summary>
    /// <returns>TopicQos</returns>
    public static TopicQos GetTopicQos()
        => Provider.GetTopicQos();

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="PublisherQos"/>를 조회합니다.
    /// </summary>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로파일명</param>
    /// <returns>PublisherQos</returns>
    public static PublisherQos GetPublisherQos(string libraryName, string profileName)
        => GetPublisherQos(GetProfile(libraryName, profileName));

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="PublisherQos"/>를 조회합니다.
    /// </summary>
    /// <param name="profile">프로파일명</param>
    /// <returns>PublisherQos</returns>
    public static PublisherQos GetPublisherQos(string profile)
    {
        // Publisher lookups take no topic name, so only the profile decides the result.
        if (!string.IsNullOrEmpty(profile))
        {
            return Provider.GetPublisherQos(profile);
        }
        else
        {
            return Provider.GetPublisherQos();
        }
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="SubscriberQos"/>를 조회합니다.
    /// </summary>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로파일명</param>
    /// <returns>SubscriberQos</returns>
    public static SubscriberQos GetSubscriberQos(string libraryName, string profileName)
        => GetSubscriberQos(GetProfile(libraryName, profileName));

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="SubscriberQos"/>를 조회합니다.
    /// </summary>
    /// <param name="profile">프로파일명</param>
    /// <returns>SubscriberQos</returns>
    public static SubscriberQos GetSubscriberQos(string profile)
    {
        // An empty profile gives the provider's default subscriber Qos.
        if (!string.IsNullOrEmpty(profile))
        {
            return Provider.GetSubscriberQos(profile);
        }
        else
        {
            return Provider.GetSubscriberQos();
        }
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DataReaderQos"/>를 조회합니다.
    /// </summary>
    /// <param name="topicName">토픽명 (공란 가능</param>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로파일명</param>
    /// <returns>DataReaderQos</returns>
    public static DataReaderQos GetDataReaderQos(
        string topicName,
        string libraryName, string profileName)
    {
        // Either name empty makes the lookup use the default profile.
        var profile = GetProfile(libraryName, profileName);
        return GetDataReaderQos(topicName, profile);
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DataReaderQos"/>를 조회합니다.
    /// </summary>
    /// <param name="topicName">토픽명 (공란 가능</param>
    /// <param name="profile">프로파일명</param>
    /// <returns>DataReaderQos</returns>
    public static DataReaderQos GetDataReaderQos(
        string topicName,
        string profile = "")
    {
        // A non-empty topic name picks the per-topic settings within the chosen or default
        // profile.
        if (!string.IsNullOrEmpty(profile))
        {
            return string.IsNullOrEmpty(topicName)
                ? Provider.GetDataReaderQos(profile)
                : Provider.GetDataReaderQosWithTopicName(profile, topicName);
        }
        else
        {
            return string.IsNullOrEmpty(topicName)
                ? Provider.GetDataReaderQos()
                : Provider.GetDataReaderQosWithTopicName(topicName);
        }
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DataReaderQos"/>를 조회합니다.
    /// </summary>
    /// <returns>DataReaderQos</returns>
    public static DataReaderQos GetDataReaderQos()
        => Provider.GetDataReaderQos();

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DataWriterQos"/>를 조회합니다.
    /// </summary>
    /// <param name="topicName">토픽명 (공란 가능</param>
    /// <param name="libraryName">라이브러리명</param>
    /// <param name="profileName">프로파일명</param>
    /// <returns>DataWriterQos</returns>
    public static DataWriterQos GetDataWriterQos(
        string topicName,
        string libraryName, string profileName)
    {
        // Either name empty makes the lookup use the default profile.
        var profile = GetProfile(libraryName, profileName);
        return GetDataWriterQos(topicName, profile);
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DataWriterQos"/>를 조회합니다.
    /// </summary>
    /// <param name="topicName">토픽명 (공란 가능</param>
    /// <param name="profile">프로파일명</param>
    /// <returns>DataWriterQos</returns>
    public static DataWriterQos GetDataWriterQos(
        string topicName,
        string profile = "")
    {
        // A non-empty topic name picks the per-topic settings within the chosen or default
        // profile.
        if (!string.IsNullOrEmpty(profile))
        {
            return string.IsNullOrEmpty(topicName)
                ? Provider.GetDataWriterQos(profile)
                : Provider.GetDataWriterQosWithTopicName(profile, topicName);
        }
        else
        {
            return string.IsNullOrEmpty(topicName)
                ? Provider.GetDataWriterQos()
                : Provider.GetDataWriterQosWithTopicName(topicName);
        }
    }

    /// <summary>
    /// Dds 엔티티에서 이용하는 <see cref="DataWriterQos"/>를 조회합니다.
    /// </summary>
    /// <returns>DataWriterQos</returns>
    public static DataWriterQos GetDataWriterQos()
        => Provider.GetDataWriterQos();

    /// <summary>
    /// QosProvider 객체를 가져옵니다.
    /// 프로파일 변경 시 이 값을 교체하시면 됩니다.
    /// </summary>
    internal static Rti.Dds.Core.QosProvider Provider { get; set; } = Rti.Dds.Core.QosProvider.Default;
}
