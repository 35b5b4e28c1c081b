/*
 * Holds data reader settings for one TopicKey; by default it resolves QoS by passing the topic
 * name and the chosen profile to QosResolver.GetDataReaderQos.
 */
using System;
using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net;

internal sealed record DataReaderConfiguration : BaseConfiguration<DataReaderConfiguration, AnyDataReader, DataReaderQos>
{
    public DataReaderConfiguration(TopicKey key)
    {
        TopicKey = key ?? throw new ArgumentNullException(nameof(key));
        // The lambda captures the constructed instance, so copies made with `with` still read that
        // instance's TopicName, which is the same because TopicKey is copied.
        QosResolver = (profile) => ElviLor.Enc.Net.QosResolver.GetDataReaderQos(TopicName, profile);
    }

    public TopicKey TopicKey { get; }
    public string TopicName => TopicKey.TopicName;
    public string TypeName => TopicKey.TypeName;

    protected override Func<string, DataReaderQos>? QosResolver { get; init; }

    public DataReaderConfiguration WithQos(DataReaderQos qos)
    {
        var qosResolver = (string _) => qos;

        // Clears Profile and installs a resolver that ignores whatever profile it is given, so the
        // fixed qos always wins over profile lookup.
        return this with { Profile = "" } with { QosResolver = qosResolver };
    }
}
