/*
 * Builds descriptor objects for DDS publishers, subscribers, topics, readers and writers from a
 * name, a profile and topic details. Each method either takes a generic topic type or takes a Type
 * at runtime. The generic forms construct the typed DdsTopic<T>, DdsReader<T> or DdsWriter<T>
 * directly. The Type forms delegate to the UnTyped creators and cast the result.
 */
using System;
using ElviLor.Enc.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Omg.Types;
using Rti.Dds.Core;
using Rti.Dds.Core.Policy;
using Rti.Dds.Core.Status;
using Rti.Dds.Domain;
using Rti.Dds.Publication;
using Rti.Dds.Subscription;
using Rti.Dds.Topics;

namespace ElviLor.Enc.Net.Transport.DDS;
public static class DDSFactory
{
    /// <summary>
    /// Only sets Name and Profile on a new object; nothing else happens at construction.
    /// </summary>
    public static DdsPublisher Publisher(string name, string profile = "") => new() { Name = name, Profile = profile };

    public static DdsSubscriber Subscriber(string name, string profile = "") => new() { Name = name, Profile = profile };

    /// <summary>
    /// The constraints match the types DDSTypeResolver collects: a class that implements IEquatable
    /// of itself and has a parameterless constructor.
    /// </summary>
    public static DdsTopic Topic<T>(string topicName = "",
                                    string typeName = "",
                                    string name = "",
                                    string profile = "") where T : class, IEquatable<T>, new() => new DdsTopic<T> { TopicName = topicName, TypeName = typeName, Name = name, Profile = profile };
    /// <summary>
    /// If UnTypedTopic.Create returns something that is not a DdsTopic, the cast throws
    /// InvalidCastException.
    /// </summary>
    public static DdsTopic Topic(Type topicType,
                                 string topicName = "",
                                 string typeName = "",
                                 string name = "",
                                 string profile = "") => (DdsTopic)UnTypedTopic.Create(topicType, topicName, typeName, name, profile);

    /// <summary>
    /// The reader records which subscriber it belongs to by name, with "DefaultSubscriber" used
    /// unless another name is given.
    /// </summary>
    public static DdsReader DataReader<T>(string topicName = "",
                                          string typeName = "",
                                          string name = "",
                                          string profile = "",
                                          string subscriberName = "DefaultSubscriber") where T : class, IEquatable<T>, new() => new DdsReader<T> { TopicName = topicName, TypeName = typeName, Name = name, Profile = profile, SubscriberName = subscriberName };

    /// <summary>
    /// 窥探式读者
    /// </summary>
    public static DdsReader DataReader(Type topicType,
                                        string topicName = "",
                                        string typeName = "",
                                        string name = "",
                                        string profile = "",
                                        string subscriberName = "DefaultSubscriber") => (DdsReader)UnTypedReader.Create(topicType, topicName, typeName, name, profile, subscriberName);


    /// <summary>
    /// The writer records which publisher it belongs to by name, with "DefaultPublisher" used
    /// unless another name is given.
    /// </summary>
    public static DdsWriter DataWriter<T>(string topicName = "",
                                          string typeName = "",
                                          string name = "",
                                          string profile = "",
                                          string publisherName = "DefaultPublisher") where T : class, IEquatable<T>, new() => new DdsWriter<T> { TopicName = topicName, TypeName = typeName, Name = name, Profile = profile, PublisherName = publisherName };
    /// <summary>
    /// Like the other Type overloads, this casts the result of UnTypedWriter.Create, so a result
    /// that is not a DdsWriter throws InvalidCastException.
    /// </summary>
    public static DdsWriter DataWriter(Type topicType,
                                        string topicName = "",
                                        string typeName = "",
                                        string name = "",
                                        string profile = "",
                                        string publisherName = "DefaultPublisher") => (DdsWriter)UnTypedWriter.Create(topicType, topicName, typeName, name, profile, publisherName);
}
