/*
 * These tests write through the participant and its writers and receive through the reader's
 * streams and conditions. Most collect a stream into a list and poll it with WaitFor. Disposing
 * the reader completes its streams. Samples a condition does not take stay in the reader, and a
 * later condition can take them.
 */
using System.Reactive.Linq;
using Omg.Dds.Core;
using Rti.Dds.Subscription;
using static ElviLor.Enc.Net.Tests.TestSupport;

namespace ElviLor.Enc.Net.Tests;

/// <summary>Writing through the participant and its writers; receiving through the reader streams and conditions.</summary>
public class PublishReceiveTests
{
    /// <summary>
    /// Creates, or reuses, a Ping reader on the named topic, which is "Ping" by default.
    /// </summary>
    private static DataReaderInstance<Ping> Reader(DomainParticipantInstance participant, string topicName = "Ping") =>
        (DataReaderInstance<Ping>)participant.GetOrCreateSubscriber().GetOrCreateDataReader(TopicKey.Create(typeof(Ping), topicName));

    [Fact]
    public void ParticipantWriteOverloadsReachTheReader()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var received = Reader(participant).DataAvailable<Ping>().Collect(out var subscription);

        // Each typed, object and topic-keyed overload returns true; a null sample returns false
        // without throwing and sends nothing, so four samples arrive.
        Assert.True(participant.Write(Ping(1)));
        Assert.True(participant.Write((object)Ping(2)));
        Assert.True(participant.Write(Ping(3), (TopicKey)typeof(Ping)));
        Assert.True(participant.Write((object)Ping(4), (TopicKey)typeof(Ping)));
        Assert.False(participant.Write((object)null!));

        Assert.True(WaitFor(() => received.Count == 4));
        Assert.Equal(new[] { 1, 2, 3, 4 }, received.Select(p => p.Id));
        subscription.Dispose();
    }

    [Fact]
    public void WriterWritesRegisteredInstancesUntilTheyAreUnregistered()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var received = Reader(participant).DataAvailable<Ping>().Collect(out var subscription);
        IDataWriter writer = participant.GetOrCreateDataWriter(typeof(Ping))!;

        // Write and WriteAndFlush return the writer for chaining; RegisterInstance hands back a
        // handle for Ping 3, which the next line writes.
        writer.Write((object)Ping(1)).WriteAndFlush(Ping(2)).RegisterInstance(Ping(3), out ISampleData untyped);
        writer.Write(untyped).Flush().WaitForAsynchronousPublishing(TimeSpan.FromSeconds(1));
        var typedWriter = (DataWriterInstance<Ping>)writer;
        // Ping 4 is written twice, once through the writer and once through its handle, giving 1,
        // 2, 3, 4, 4.
        typedWriter.RegisterInstance(Ping(4), out ISampleData<Ping> typed);
        typedWriter.Write(typed);
        typed.Write();
        typed.Flush();

        Assert.True(WaitFor(() => received.Count == 5));
        Assert.Equal(new[] { 1, 2, 3, 4, 4 }, received.Select(p => p.Id));

        // Disposing the sample data unregisters its instance; its handle is refused afterwards.
        untyped.Dispose();
        Assert.Throws<DdsException>(() => writer.Write(untyped));
        subscription.Dispose();
    }

    [Fact]
    public void ReaderStreamsCompleteWhenTheReaderIsDisposed()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var reader = Reader(participant);
        var completed = new List<string>();
        var buffered = new List<Ping>();
        // Buffers arrivals in 20 ms windows; Ping 1 must come through before the reader is
        // disposed.
        reader.DataAvailableBuffered<Ping>(TimeSpan.FromMilliseconds(20)).Subscribe(buffered.Add, () => completed.Add("buffered"));
        participant.Write(Ping(1));
        Assert.True(WaitFor(() => buffered.Count == 1));

        reader.DataAvailable<Ping>().Subscribe(_ => { }, () => completed.Add("plain"));
        reader.DataAvailableThrottled<Ping>(TimeSpan.FromMilliseconds(10)).Subscribe(_ => { }, () => completed.Add("throttled"));
        reader.DataAvailableBufferedAndThrottled<Ping>(TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10))
            .Subscribe(_ => { }, () => completed.Add("both"));
        // Disposing the reader must complete all four streams. A stream created afterwards
        // completes at once, so ToEnumerable returns an empty sequence.
        reader.Dispose();

        Assert.True(WaitFor(() => completed.Count == 4));
        Assert.Empty(reader.DataAvailable<Ping>().ToEnumerable());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UntypedStreamsTakeOnlyWhatTheirConditionMatches(bool extensionsVersion)
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var reader = Reader(participant);
        // The test expects only the second of two writes to match ViewState.NotNew, so the first
        // write's sample is not taken by this stream.
        var notNew = reader.CreateReadCondition(SampleState.Any, ViewState.NotNew);
        var stream = extensionsVersion
            ? ElviLor.Enc.Net.Extensions.UntypedDataReaderEventExtensions.DataAvailable(reader, condition: notNew!)
            : UntypedDataReaderEventExtensions.DataAvailable(reader, condition: notNew);
        var received = stream.Collect(out var subscription);

        participant.Write(Ping(1));
        participant.Write(Ping(2));

        Assert.True(WaitFor(() => received.Count == 1));
        Assert.Equal(Ping(2), received[0]);
        subscription.Dispose();
    }

    [Fact]
    public void UntypedStreamTakesAtMostMaxSamplesPerNotification()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var reader = Reader(participant);
        // With maxSamples 1, the two-sample transaction yields one item per notification. The 50
        // ms sleep confirms no second item; NotifyDataReaders then prompts a new notification that
        // takes the remaining sample.
        var received = DataReaderEventExtensions.DataAvailable(reader, maxSamples: 1).Collect(out var subscription);

        participant.GetOrCreateDataWriter<Ping>();
        participant.GetOrCreatePublisher().WriteTransaction(new WriteData(typeof(Ping), Ping(1)), new WriteData(typeof(Ping), Ping(2)));
        Assert.True(WaitFor(() => received.Count == 1));
        Thread.Sleep(50);
        Assert.Single(received);

        participant.GetOrCreateSubscriber().NotifyDataReaders();
        Assert.True(WaitFor(() => received.Count == 2));
        subscription.Dispose();
    }

    [Fact]
    public void ConditionsSelectTheSamplesTheyMatch()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var reader = Reader(participant);
        var received = new List<Ping>();
        // No wait follows the writes, so the expected results rely on matching samples being taken
        // before the subscription is disposed at the end of Receive.
        void Receive(ReadCondition? condition, params Ping[] samples)
        {
            received.Clear();
            using var subscription = reader.DataAvailable<Ping>(condition).Subscribe(received.Add);
            foreach (var sample in samples) participant.Write(sample);
        }

        // %0 is 5: Ping 3 fails Id > 5, Ping 8 fails the NOT on its "skip" text, and only 7 is
        // taken; 3 and 8 stay in the reader.
        Receive(reader.CreateQueryCondition("Id > %0 AND NOT (Text = 'skip')", DataState.Any, "5"), Ping(3), Ping(7), Ping(8, "skip"));
        Assert.Equal(new[] { 7 }, received.Select(p => p.Id));

        // Ping 3, left from the previous call, is expected through its nested label; Ping 4
        // matches neither clause.
        Receive(reader.CreateQueryCondition("Inner.Label = 'L3' OR Id >= 10"), Ping(4));
        Assert.Equal(new[] { 3 }, received.Select(p => p.Id));

        // The parameters may also come as a List<string>.
        Receive(reader.CreateQueryCondition("Text = %0", DataState.Any, new List<string> { "x" }), Ping(5, "x"));
        Assert.Equal(new[] { 5 }, received.Select(p => p.Id));

        // Ping 6 is unread, so a condition on read samples takes nothing.
        Receive(reader.CreateReadCondition(DataState.With(SampleState.Read, ViewState.Any, InstanceState.Any)), Ping(6));
        Assert.Empty(received);

        // The default condition takes everything left: 8, 4 and 6 from earlier calls, then 9. Ids
        // 3, 5 and 7 were already taken.
        Receive(reader.CreateReadCondition(), Ping(9));
        Assert.Equal(new[] { 8, 4, 6, 9 }, received.Select(p => p.Id));

        // A malformed query expression throws DdsException when the condition is created.
        Assert.Throws<DdsException>(() => reader.CreateQueryCondition("Id >"));
    }
}
