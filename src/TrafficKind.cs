/*
 * Flags for traffic direction, where Out is 1, In is 2, and Default and All are both 3.
 */
using System;

namespace ElviLor.Enc.Net;

[Flags]
public enum TrafficKind
{
    None = 0,

    Out = 1 << 0,

    In = 1 << 1,

    Default = Out | In,

    All = Default,
}
