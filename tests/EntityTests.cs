/*
 * These tests cover content-filtered readers, publisher and subscriber scopes, status streams,
 * participant setup and ignoring, and disposal. Each test takes its domain from NextDomain. It
 * gathers a stream's items into a list with Collect and disposes the returned subscription at the
 * end. WaitFor or a short sleep gives delivery time before each assertion.
 */
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Topics;
using static ElviLor.Enc.Net.Tests.TestSupport;

namespace ElviLor.Enc.Net.Tests;

/// <summary>Content filters, publication and subscription scopes, status observables and participant management.</summary>
public class EntityTests
{
    /// <summary>
    /// Gets or creates the subscriber and a reader for Ping's topic; callers cast the result to
    /// DataReaderInstance&lt;Ping&gt; to reach the typed streams.
    /// </summary>
    private static IDataReader Reader(DomainParticipantInstance participant) =>
        participant.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(Ping));

    [Fact]
    public void FilteredTopicReaderReceivesWhatTheCurrentFilterPasses()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var topic = participant.GetOrCreateTopic(typeof(Ping));
        // The profile names the reader's QoS, so an unknown one fails.
        Assert.Throws<InvalidOperationException>(() =>
            participant.GetOrCreateSubscriber().GetOrCreateDataReader(topic.WithFilter("Other", "Id > 0"), "No::Such"));
        // %0 takes the first parameter, so the filter reads "Id > 5": of Send(3, 7) only 7 passes.
        var filtered = topic.WithFilter("Filtered", "Id > %0", "5");
        var reader = (DataReaderInstance<Ping>)participant.GetOrCreateSubscriber().GetOrCreateDataReader(filtered, "");
        var received = reader.DataAvailable<Ping>().Collect(out var subscription);
        // Clears the list, writes one Ping per id with text "t"+id, waits 20 ms, then returns what
        // arrived; received is locked around the clear and the read so they don't interleave with
        // items the stream adds.
        List<int> Send(params int[] ids)
        {
            lock (received) received.Clear();
            foreach (var id in ids) participant.Write(Ping(id, "t" + id));
            Thread.Sleep(20);
            lock (received) return received.Select(p => p.Id).ToList();
        }

        Assert.Equal("Filtered", filtered.Name);
        Assert.Equal(new[] { 7 }, Send(3, 7));
        // Replaces expression and parameters together: only the sample whose text is "t2" passes,
        // so Send(1, 2) gives [2].
        filtered.ApplyFilter("Text = %0", "t2");
        Assert.Equal(new[] { 2 }, Send(1, 2));
        // Keeps "Text = %0" and swaps only the parameter, so the match moves from id 2 to id 1.
        filtered.Parameters("t1");
        Assert.Equal(new[] { 1 }, Send(1, 2));
        // Replaces only the expression; "Id <= 1" uses no parameter, so Send(0, 1, 2) gives [0,
        // 1].
        filtered.Expression("Id <= 1");
        Assert.Equal(new[] { 0, 1 }, Send(0, 1, 2));
        subscription.Dispose();
    }

    [Fact]
    public void PublisherScopesHoldSamplesUntilTheyEnd()
    {
        using var participant = DomainParticipantInstance.Create(NextDomain());
        var received = ((DataReaderInstance<Ping>)Reader(participant)).DataAvailable<Ping>().Collect(out var subscription);
        var publisher = participant.GetOrCreatePublisher();
        participant.GetOrCreateDataWriter<Ping>();

        // Inside the scope Ping 1 is held, so nothing arrives after 20 ms; ending the scope
        // releases it.
        using (publisher.SuspendPublications())
        {
            participant.Write(Ping(1));
            Thread.Sleep(20);
            Assert.Empty(received);
        }
        Assert.True(WaitFor(() => received.Count == 1));

        // Ping 2 is held until the coherent set ends, so the count stays at 1 inside the scope.
        using (publisher.BeginCoherentChanges())
        {
            participant.Write(Ping(2));
            Thread.Sleep(20);
            Assert.Single(received);
        }
        Assert.True(WaitFor(() => received.Count == 2));

        // The Pong entry goes to topic "Unknown", which this Ping reader does not see; the later
        // counts require Ping 3 from the same call to arrive all the same.
        publisher.BulkWrite(new WriteData(typeof(Ping), Ping(3)), new WriteData((typeof(Pong), "Unknown"), new Pong()));
        using (participant.GetOrCreateSubscriber().BeginCoherentAccess())
        {
            publisher.WriteTransaction(new WriteData(typeof(Ping), Ping(4)));
        }
        // Four arrivals in the order 1, 2, 3, 4 show that the scoped writes keep their write
        // order.
        Assert.True(WaitFor(() => received.Count == 4));
        Assert.Equal(new[] { 1, 2, 3, 4 }, received.Select(p => p.Id));
        subscription.Dispose();
    }

    [Fact]
    public void StatusObservablesReportMatchesAndInconsistentTopics()
    {
        int domain = NextDomain();
        using var participant = DomainParticipantInstance.Create(domain);
        IDataWriter writer = participant.GetOrCreateDataWriter<Ping>();
        var publications = writer.PublicationMatched().Collect(out var s1);
        var reader = Reader(participant);
        var subscriptions = reader.SubscriptionMatched().Collect(out var s2);

        // The writer and reader live in one participant and match each other once, so each stream
        // reports a current count of 1.
        Assert.True(WaitFor(() => publications.Count == 1 && subscriptions.Count == 1));
        Assert.Equal(1, publications[0].status.CurrentCount);
        Assert.Equal(1, subscriptions[0].Item2.CurrentCount);

        // Topic is cast to IAnyTopic to reach the InconsistentTopic event; the two extension
        // classes each subscribe and should each see the one event.
        var topic = (IAnyTopic)participant.GetOrCreateTopic(typeof(Ping)).Topic!;
        var inconsistent = TopicEventExtensions.InconsistentTopic(topic).Collect(out var s3);
        var inconsistentToo = ElviLor.Enc.Net.Extensions.TopicEventExtensions.InconsistentTopic(topic).Collect(out var s4);
        // A second participant on the same domain declares topic "Ping" with type name
        // "OtherType", which conflicts with this topic's type and raises the event with a total
        // count of 1.
        using var other = DomainParticipantInstance.Create(domain);
        other.GetOrCreateTopic(typeof(Ping), "Ping", "OtherType");

        Assert.True(WaitFor(() => inconsistent.Count == 1 && inconsistentToo.Count == 1));
        Assert.Equal(1, inconsistent[0].status.TotalCount);
        foreach (var s in new[] { s1, s2, s3, s4 }) s.Dispose();
    }

    [Fact]
    public void ParticipantIsPreparedDisabledAndManagesWhatItMeets()
    {
        int domain = NextDomain();
        bool? enabledInPreAction = null;
        // preAction records Enabled while it runs; the assertion below expects false there, yet
        // both participants are enabled once Create returns.
        using var participant = DomainParticipantInstance.Create(domain, preAction: p => enabledInPreAction = p.Enabled);
        using var peer = DomainParticipantInstance.CreateWithQos(domain, participant.Qos, PublisherQos.Default);
        Assert.False(enabledInPreAction);
        Assert.True(participant.Enabled && peer.Enabled);

        var received = ((DataReaderInstance<Ping>)Reader(participant)).DataAvailable<Ping>().Collect(out var subscription);
        var writer = peer.GetOrCreateDataWriter<Ping>();
        // ContainsEntity is true only for the participant that created the writer.
        Assert.True(peer.ContainsEntity(writer.Entity!));
        Assert.False(participant.ContainsEntity(writer.Entity!));
        // These calls only have to complete without throwing.
        participant.AddPeer("udpv4://127.0.0.1");
        participant.RemovePeer("udpv4://127.0.0.1");
        participant.AssertLiveliness();

        peer.Write(Ping(1));
        // Ping 1 is written before the peer is ignored and Ping 2 after, so the reader ends with
        // [1].
        participant.IgnoreParticipant(peer);
        peer.Write(Ping(2));
        Thread.Sleep(20);
        Assert.Equal(new[] { 1 }, received.Select(p => p.Id));
        subscription.Dispose();
    }

    [Fact]
    public void IgnoredPublicationSubscriptionOrTopicStopsDelivery()
    {
        // Each way of ignoring runs on a fresh domain with its own pair. The peer's Ping 1 must be
        // dropped, and the participant's own Ping 2 must still arrive, so exactly [2] is expected.
        foreach (var ignore in new Action<DomainParticipantInstance, DomainParticipantInstance>[]
                 {
                     (me, peer) => me.IgnorePublication(peer.GetOrCreatePublisher()),
                     (me, peer) => peer.IgnoreSubscription(me.GetOrCreateSubscriber()),
                     (me, peer) => me.IgnoreTopic((TopicInstance<Ping>)peer.GetOrCreateTopic(typeof(Ping))),
                 })
        {
            int domain = NextDomain();
            using var participant = DomainParticipantInstance.Create(domain);
            using var peer = DomainParticipantInstance.Create(domain);
            var received = ((DataReaderInstance<Ping>)Reader(participant)).DataAvailable<Ping>().Collect(out var subscription);

            ignore(participant, peer);
            peer.Write(Ping(1));
            participant.Write(Ping(2));

            Assert.True(WaitFor(() => received.Count == 1));
            Assert.Equal(2, received[0].Id);
            subscription.Dispose();
        }
    }

    [Fact]
    public void DisposedParticipantReleasesEverythingItCreated()
    {
        int domain = NextDomain();
        var participant = DomainParticipantInstance.Create(domain);
        var writer = participant.GetOrCreateDataWriter<Ping>();
        var reader = (DataReaderInstance<Ping>)Reader(participant);
        var topic = participant.GetOrCreateTopic(typeof(Ping));
        var publisher = participant.GetOrCreatePublisher();
        // The entities are captured before disposal because writer.Entity is null afterwards.
        var entities = new Rti.Dds.Core.Entity[] { writer.Entity!, (Rti.Dds.Core.Entity)reader.Reader, (Rti.Dds.Core.Entity)topic.Topic!, publisher.Entity! };

        bool completed = false;
        // The completion callback shows that disposing the participant completes the reader's
        // stream.
        reader.DataAvailable<Ping>().Subscribe(_ => { }, () => completed = true);
        participant.Dispose();

        Assert.True(completed);
        // After disposal the domain has no participant, and enabling any captured entity throws
        // DdsException.
        Assert.Null(DomainParticipantFactory.Instance.LookupParticipant(domain));
        Assert.Null(writer.Entity);
        Assert.All(entities, e => Assert.Throws<Omg.Dds.Core.DdsException>(e.Enable));
    }
}
