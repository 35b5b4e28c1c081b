/*
 * Pairs a sample with its write parameters so it can be written and flushed, in typed and untyped
 * forms.
 */
using System;
using Rti.Dds.Publication;


namespace ElviLor.Enc.Net;

public interface IHandledData : IDisposable
{
    WriteParams Params { get; }

    void Write();

    void Flush();
}

public interface ISampleData<out TSample> : IHandledData, IDisposable
    where TSample : class, IEquatable<TSample>
{
    TSample Message { get; }
}

public interface ISampleData : IHandledData, IDisposable
{
    object Message { get; }
}
