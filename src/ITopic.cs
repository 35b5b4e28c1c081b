/*
 * Describes a topic bound to a participant by name, type name and key. A filtered topic can be
 * derived from it, and its expression and parameters are set through chainable methods.
 */
using System;
using Rti.Dds.Topics;


namespace ElviLor.Enc.Net;

public interface ITopic : IDisposable
{
    DomainParticipantInstance Participant { get; }

    ITopicDescription Topic { get; }

    string Name { get; }

    string TypeName { get; }

    TopicKey Key { get; }

    Type GetDataType();

    IFilteredTopic WithFilter(
        string topicName,
        string expression,
        params string[] parameters);

    void AddReference(IDdsInstance instance);

    void RemoveReference(IDdsInstance instance);
}

public interface IFilteredTopic : ITopic, IDisposable
{
    IFilteredTopic Expression(string expression);

    IFilteredTopic Parameters(params string[] parameters);

    IFilteredTopic ApplyFilter(string expression, params string[] parameters);
}
