/*
 * Exposes an entity's QoS, replaceable from a value or a named profile.
 */
using System;
using Rti.Dds.Core;


namespace ElviLor.Enc.Net;

public interface IDdsQosProvider<TEntityQos> where TEntityQos : IEquatable<TEntityQos>
{
    TEntityQos Qos { get; }

    bool SetQos(TEntityQos qos);

    bool SetQos(string profile);
}
