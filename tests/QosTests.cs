/*
 * Exercises the static QosResolver and QosProvider against the profile file Data/qos.xml. It also
 * covers entity creation from named profiles and the two DDSTypeResolver classes, which map .NET
 * types to profiles of the "Types" library. The resolver and provider hold process-wide state, so
 * each test loads the file itself. Tests that set a default library and profile restore a
 * file-only or empty provider in a finally block. The Qos collection keeps these tests from
 * running alongside one another.
 */
using ElviLor.Enc.Net;
using Omg.Dds.Core;
using Rti.Dds.Core.Policy;
using System.Reflection;
using System.Reflection.Emit;

namespace ElviLor.Enc.Net.Tests;

/// <summary>A message type of the process; the "Types" library holds a profile of its name.</summary>
public sealed record QosTestMessage(int Id);

[Collection("Qos")]
public class QosTests
{
    /// <summary>
    /// The profile file is looked up beside the test binaries, so Data/qos.xml has to be copied to
    /// the output folder.
    /// </summary>
    private static readonly string QosFile = Path.Combine(AppContext.BaseDirectory, "Data", "qos.xml");

    [Fact]
    public void ResolverListsAndResolvesTheFilesProfiles()
    {
        try
        {
            QosResolver.Initialize(QosFile, "Lib", "Prof");
            // The library and profile given are the defaults for an empty profile while their provider lasts.
            Assert.Equal("ProfPub", QosResolver.GetPublisherQos("").PublisherName.Name);
            // Initialize with no arguments drops the file and the default, so the empty profile
            // then yields a publisher with an empty name.
            QosResolver.Initialize();
            Assert.Equal("", QosResolver.GetPublisherQos("").PublisherName.Name);
        }
        finally { QosResolver.Initialize(QosFile); }

        // The finally block leaves the file loaded with no default, so every lookup below names
        // its profile. The expected arrays fix both the content and the order of the lists.
        Assert.Equal(new[] { "Lib", "Types" }, QosResolver.GetLibraries());
        Assert.Equal(new[] { "Prof", "Other" }, QosResolver.GetProfiles("Lib"));
        // Without a library argument, GetProfiles returns qualified Library::Profile names, which
        // is the form in which the per-type profile appears.
        Assert.Contains("Types::QosTestMessage", QosResolver.GetProfiles());
        // The two-argument form and the "Lib::Prof" string form name the same profile, so either
        // may be used.
        Assert.False(QosResolver.GetDomainParticipantQos("Lib", "Prof").EntityFactory.AutoEnableCreatedEntities);
        var pub = QosResolver.GetPublisherQos("Lib::Prof");
        Assert.Equal("ProfPub", pub.PublisherName.Name);
        Assert.Equal((PresentationAccessScopeKind.Group, true, false),
            (pub.Presentation.AccessScope, pub.Presentation.CoherentAccess, pub.Presentation.OrderedAccess));
        Assert.Equal("ProfSub", QosResolver.GetSubscriberQos("Lib", "Prof").SubscriberName.Name);

        // An unknown profile: the participant lookup falls back to the default, the others throw.
        Assert.True(QosResolver.GetDomainParticipantQos("No::Such").EntityFactory.AutoEnableCreatedEntities);
        Assert.Throws<DdsException>(() => QosResolver.GetPublisherQos("No::Such"));
    }

    [Fact]
    public void StaticProviderUsesTheUriAndItsDefaultProfile()
    {
        try
        {
            // QosProvider takes a URI rather than a path, so the file path is turned into an
            // absolute file URI first.
            QosProvider.Initialize(new Uri(QosFile).AbsoluteUri, "Lib", "Prof");

            Assert.Equal(new[] { "Prof", "Other" }, QosProvider.GetProfiles("Lib"));
            Assert.Equal("ProfPub", QosProvider.GetPublisherQos("").PublisherName.Name);
            Assert.Equal("ProfSub", QosProvider.GetSubscriberQos("Lib", "Prof").SubscriberName.Name);

            // Unloading clears every library, and the default lookup falls back to an empty
            // publisher name. ReloadProfiles reads the same URI again and brings back Lib::Prof as
            // the default.
            QosProvider.UnloadProfiles();
            Assert.Empty(QosProvider.GetLibraries());
            Assert.Equal("", QosProvider.GetPublisherQos("").PublisherName.Name);
            QosProvider.ReloadProfiles();
            Assert.Equal("ProfPub", QosProvider.GetPublisherQos("").PublisherName.Name);
        }
        finally { QosProvider.Initialize(); }
    }

    [Fact]
    public void InitializeKeepsTheProviderOnABadUriOrFile()
    {
        QosResolver.Initialize(QosFile);

        // A URI whose host contains a space is rejected with ArgumentException, while a missing
        // file is accepted without throwing. In both cases the libraries of the earlier load must
        // still be listed.
        Assert.Throws<ArgumentException>(() => QosResolver.Initialize("file://a b/qos.xml"));
        QosResolver.Initialize(Path.Combine(AppContext.BaseDirectory, "Data", "missing.xml"));

        Assert.Equal(new[] { "Lib", "Types" }, QosResolver.GetLibraries());
    }

    [Fact]
    public void EntitiesTakeTheirQosFromProfiles()
    {
        QosResolver.Initialize(QosFile);
        // With profile Lib::Prof, the participant takes the profile's disabled auto-enable and its
        // participant name, which the factory finds as "ProfParticipant".
        using var participant = DomainParticipantInstance.Create(61, "Lib::Prof");
        Assert.False(participant.Qos.EntityFactory.AutoEnableCreatedEntities);
        Assert.Same(participant.Entity, Rti.Dds.Domain.DomainParticipantFactory.Instance.LookupParticipant("ProfParticipant"));

        var publisher = participant.GetOrCreatePublisher("ProfPub", "Lib::Prof");
        // The created publisher's QoS must equal what the resolver returns for the same profile.
        // SetQos reports an unknown profile by returning false.
        Assert.Equal(QosResolver.GetPublisherQos("Lib::Prof"), participant.Entity.LookupPublisher("ProfPub")?.Qos);
        Assert.True(publisher.SetQos("Lib::Prof"));
        Assert.False(publisher.SetQos("No::Such"));
    }

    [Fact]
    public void TypeResolversMapTypesWithAProfile()
    {
        QosResolver.Initialize(QosFile);
        var full = typeof(QosTestMessage).FullName!;
        // The broken assembly is loaded first, so Refresh must scan an assembly whose GetTypes
        // throws and still find QosTestMessage.
        LoadAssemblyWithAMissingDependency();

        // This resolver accepts both the full and the simple type name, and pairs the type with
        // the profile "Types::QosTestMessage".
        ElviLor.Enc.Net.DDSTypeResolver.Refresh("Types");
        Assert.True(ElviLor.Enc.Net.DDSTypeResolver.TryResolveType(full, out var net));
        Assert.Equal((typeof(QosTestMessage), "Types::QosTestMessage"), net);
        Assert.True(ElviLor.Enc.Net.DDSTypeResolver.TryResolveType("QosTestMessage", out _));
        Assert.Contains(full, ElviLor.Enc.Net.DDSTypeResolver.GetTypes());

        // This resolver resolves the simple name and pairs it with a profile named after the full
        // type name.
        ElviLor.Enc.DDSTypeResolver.Refresh("Types");
        Assert.True(ElviLor.Enc.DDSTypeResolver.TryResolveType("QosTestMessage", out var enc));
        Assert.Equal((typeof(QosTestMessage), "Types::" + full), enc);
        Assert.Contains(full, ElviLor.Enc.DDSTypeResolver.GetTypes());

        // Initialize is ignored once done; Refresh reads the profiles again.
        ElviLor.Enc.Net.DDSTypeResolver.Initialize("Lib");
        Assert.True(ElviLor.Enc.Net.DDSTypeResolver.TryResolveType(full, out _));
        // After Refresh reads the Lib library, which holds no profile for the type, the lookup by
        // full name fails.
        ElviLor.Enc.Net.DDSTypeResolver.Refresh("Lib");
        Assert.False(ElviLor.Enc.Net.DDSTypeResolver.TryResolveType(full, out _));
    }

    /// <summary>Loads an assembly whose type derives from one of an assembly that cannot be found, so its GetTypes throws.</summary>
    private static void LoadAssemblyWithAMissingDependency()
    {
        // MissingBase is built only in memory and never saved, so once BrokenTypes is loaded, its
        // base type's assembly cannot be found.
        var missing = new PersistedAssemblyBuilder(new AssemblyName("MissingBase"), typeof(object).Assembly);
        var baseType = missing.DefineDynamicModule("MissingBase").DefineType("MissingBase.Base", TypeAttributes.Public);
        baseType.CreateType();
        var broken = new PersistedAssemblyBuilder(new AssemblyName("BrokenTypes"), typeof(object).Assembly);
        broken.DefineDynamicModule("BrokenTypes").DefineType("BrokenTypes.Derived", TypeAttributes.Public, baseType).CreateType();
        using var stream = new MemoryStream();
        broken.Save(stream);
        // Loading from the saved bytes puts BrokenTypes into the running process, where later type
        // scans meet it.
        Assembly.Load(stream.ToArray());
    }
}
