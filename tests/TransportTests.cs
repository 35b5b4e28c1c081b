/*
 * Tests the transport that DDSBuilder assembles from DDSFactory descriptors. Samples written
 * through its Write overloads reach bound readers and surface as DataReceived events, and reader
 * completion surfaces as ReadCompleted. Close, or disposing a binding, cuts the transport off from
 * a reader that still receives samples directly. Other tests cover who owns the participant,
 * entities built for a Type known only at run time, DataAvailable with a mismatched sample type,
 * Clone, and disposed entities leaving their container. Each test takes a fresh domain from
 * NextDomain.
 */
using ElviLor.Enc.Common;
using Rti.Dds.Domain;
using static ElviLor.Enc.Net.Tests.TestSupport;

namespace ElviLor.Enc.Net.Tests;

/// <summary>Building a transport, writing through it and receiving through its events.</summary>
public class TransportTests
{
    [Fact]
    public void BuiltTransportDeliversBoundSamplesAndReportsReadCompletion()
    {
        int domain = NextDomain();
        DomainParticipantInstance? initialized = null;
        // An empty profile string is passed explicitly, and the writer and reader are tied to the
        // named publisher Pub and subscriber Sub.
        using var transport = DDSBuilder.Create()
            .WithDomain(domain)
            .WithProfile("")
            .WithPublishers(DDSFactory.Publisher("Pub"))
            .WithSubscribers(DDSFactory.Subscriber("Sub"))
            .WithTopics(DDSFactory.Topic<Ping>())
            .WithDataWriters(DDSFactory.DataWriter<Ping>(publisherName: "Pub"))
            .WithDataReaders(DDSFactory.DataReader<Ping>(subscriberName: "Sub"))
            .WithInitialize(p => initialized = p)
            .Build();

        var received = new List<object>();
        int completed = 0;
        transport.DataReceived += (_, sample) => received.Add(sample);
        transport.ReadCompleted += (_, _) => completed++;
        // Bind attaches the Sub reader for Ping to the transport, so samples it takes raise
        // DataReceived.
        using var binding = transport.Bind<Ping>(typeof(Ping), subscriberName: "Sub");

        // There are three write overloads: by object, by generic type, and by explicit topic key
        // and publisher. All three must reach the reader.
        transport.Write(Ping(1, "object"));
        transport.Write<Ping>(Ping(2, "typed"));
        transport.Write(Ping(3, "key"), (TopicKey)typeof(Ping), publisherName: "Pub");

        // The WithInitialize callback must have received the transport's own participant.
        Assert.Same(transport.Participant, initialized);
        // Delivery can finish on another thread, so the count is polled rather than checked once.
        Assert.True(WaitFor(() => received.Count == 3));
        Assert.Equal(new[] { Ping(1, "object"), Ping(2, "typed"), Ping(3, "key") }, received.Cast<Ping>());

        // Disposing the reader completes its stream, which the transport reports as ReadCompleted.
        ((IDisposable)transport.Participant.GetOrCreateSubscriber("Sub").GetOrCreateDataReader(typeof(Ping))).Dispose();
        // Exactly one completion is expected, because exactly one reader was disposed.
        Assert.Equal(1, completed);
    }

    [Fact]
    public void BuildOwnsItsParticipantAndBuildWithAParticipantBorrowsIt()
    {
        int owned = NextDomain(), borrowed = NextDomain();
        // A transport built without a participant creates one, and removes it from the factory
        // when disposed.
        DDSBuilder.Create().WithDomain(owned).Build().Dispose();
        Assert.Null(DomainParticipantFactory.Instance.LookupParticipant(owned));

        using var participant = DomainParticipantInstance.Create(borrowed);
        // A transport built over an existing participant leaves it registered and writable after
        // the transport is disposed.
        DDSBuilder.Create().WithTopics(DDSFactory.Topic<Ping>()).Build(participant).Dispose();
        Assert.NotNull(DomainParticipantFactory.Instance.LookupParticipant(borrowed));
        Assert.True(participant.Write(Ping(1)));
    }

    [Fact]
    public void UntypedDescriptorsBuildWritersAndReadersForARuntimeType()
    {
        Type runtimeType = typeof(Ping);
        // The Type is held in a variable, so only the non-generic factory methods are used, all
        // under the topic name "Runtime".
        using var transport = DDSBuilder.Create().WithDomain(NextDomain())
            .WithTopics(ElviLor.Enc.Net.Transport.DDS.DDSFactory.Topic(runtimeType, "Runtime"))
            .WithDataWriters(ElviLor.Enc.Net.Transport.DDS.DDSFactory.DataWriter(runtimeType, "Runtime"))
            .WithDataReaders(ElviLor.Enc.Net.Transport.DDS.DDSFactory.DataReader(runtimeType, "Runtime"))
            .Build();
        var key = TopicKey.Create(runtimeType, "Runtime");
        var reader = transport.Participant.GetOrCreateSubscriber().GetOrCreateDataReader(key);
        var received = UntypedDataReaderEventExtensions.DataAvailable(reader).Collect(out var subscription);

        transport.Write((object)Ping(7), key);

        Assert.True(WaitFor(() => received.Count == 1));
        Assert.Equal(Ping(7), received[0]);
        // Although it was built from a Type, the writer behind the key is the generic
        // DataWriterInstance<Ping>.
        Assert.IsType<DataWriterInstance<Ping>>(transport.Participant.GetOrCreateDataWriter(key));
        subscription.Dispose();
    }

    [Fact]
    public void ClosedTransportDropsWritesAndDisposesItsBindings()
    {
        using var transport = DDSBuilder.Create().WithDomain(NextDomain()).Build();
        var transportReceived = new List<object>();
        transport.DataReceived += (_, sample) => transportReceived.Add(sample);
        transport.Bind<Ping>();
        var reader = (DataReaderInstance<Ping>)transport.Participant.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(Ping));
        var direct = reader.DataAvailable<Ping>().Collect(out var subscription);

        // After Close the transport is inactive, and its Write does not reach the reader.
        transport.Close();
        transport.Write(Ping(1));
        Assert.False(transport.IsActive);
        Assert.Empty(direct);

        // Writing through the participant still reaches the reader's direct subscriber but raises
        // no DataReceived, which shows the binding was disposed.
        transport.Participant.Write(Ping(2));
        Assert.True(WaitFor(() => direct.Count == 1));
        Assert.Empty(transportReceived);
        subscription.Dispose();
    }

    [Fact]
    public void DisposedBindingStopsTakingSamples()
    {
        using var transport = DDSBuilder.Create().WithDomain(NextDomain()).Build();
        var transportReceived = new List<object>();
        transport.DataReceived += (_, sample) => transportReceived.Add(sample);
        // The binding is disposed at once, so the reader still gets the sample but the transport
        // raises no DataReceived.
        transport.Bind<Ping>().Dispose();
        var reader = (DataReaderInstance<Ping>)transport.Participant.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(Ping));
        var direct = reader.DataAvailable<Ping>().Collect(out var subscription);

        transport.Write(Ping(1));

        Assert.True(WaitFor(() => direct.Count == 1));
        Assert.Empty(transportReceived);
        subscription.Dispose();
    }

    [Fact]
    public void DataAvailableOfAnotherSampleTypeIsAnEmptyStream()
    {
        using var transport = DDSBuilder.Create().WithDomain(NextDomain()).Build();
        transport.Participant.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(Ping));

        bool completed = false;
        // The reader holds Ping, so a Pong stream yields nothing and completes during Subscribe.
        // That is why completed is checked without waiting.
        transport.DataAvailable<Pong>(typeof(Ping)).Subscribe(_ => Assert.Fail("no sample expected"), () => completed = true);

        Assert.True(completed);
    }

    [Fact]
    public void ReaderStreamReachesTheTransportPipeline()
    {
        using var transport = DDSBuilder.Create().WithDomain(NextDomain()).Build();
        var received = new List<object>();
        int completions = 0;
        transport.DataReceived += (_, sample) => received.Add(sample);
        transport.ReadCompleted += (_, _) => completions++;
        var reader = transport.Participant.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(Ping));
        // Passing the transport routes this stream into DataReceived and ReadCompleted. With
        // maxSamples 1, the single sample is expected to give one stream item, one DataReceived
        // and one completion.
        var stream = DataReaderEventExtensions.DataAvailable(reader, transport, maxSamples: 1).Collect(out var subscription);

        transport.Participant.Write(Ping(1));

        Assert.True(WaitFor(() => received.Count == 1 && completions == 1));
        Assert.Equal(Ping(1), Assert.Single(stream));
        subscription.Dispose();
    }

    [Fact]
    public void CloneIsAnEqualIndependentCopy()
    {
        var original = Ping(5, "original");
        // Clone must copy deeply: changing the original's Inner and Values afterwards must leave
        // the clone as it was.
        var clone = original.Clone();

        Assert.Equal(original, clone);
        original.Inner.Label = "changed";
        original.Values.Add(99);
        Assert.Equal("L5", clone.Inner.Label);
        Assert.Equal(new[] { 5, 6 }, clone.Values);
    }

    [Fact]
    public void DisposedEntityLeavesItsContainer()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var publisher = participant.GetOrCreatePublisher("Owner");
        var writer = participant.GetOrCreateDataWriter<Ping>(publisherName: "Owner");

        // The writer is disposed before its publisher. Afterwards GetOrCreate must build new
        // instances instead of returning the disposed ones.
        writer.Dispose();
        publisher.Dispose();

        Assert.NotSame(publisher, participant.GetOrCreatePublisher("Owner"));
        Assert.NotSame(writer, participant.GetOrCreateDataWriter<Ping>(publisherName: "Owner"));
    }
}
