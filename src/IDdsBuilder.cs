/*
 * Declares a fluent builder for a DdsTransport. Each With method returns the builder so settings
 * can be chained, and one of the two Build overloads ends the chain, optionally with an existing
 * participant.
 */
using System;
using Rti.Dds.Core;
using Rti.Dds.Domain;

namespace ElviLor.Enc.Net;

public interface IDdsBuilder
{
    IDdsBuilder WithDomain(int domain);

    IDdsBuilder WithProfile(string profile);

    IDdsBuilder WithTopics(params DdsTopic[] topics);

    IDdsBuilder WithDataWriters(params DdsWriter[] writers);

    IDdsBuilder WithDataReaders(params DdsReader[] readers);

    IDdsBuilder WithPublishers(params DdsPublisher[] publishers);

    IDdsBuilder WithSubscribers(params DdsSubscriber[] subscribers);

    IDdsBuilder WithInitialize(Action<DomainParticipantInstance> initialize);

    DdsTransport Build();

    DdsTransport Build(DomainParticipantInstance domainParticipant);
}
