/*
 * Typed form of the sample wrapper for a DataWriter of TSample. Create registers the message and
 * writes the returned handle into the parameters, Write and Flush forward to the writer and log
 * any exception instead of rethrowing it, and Dispose unregisters the instance once.
 */
using System.Diagnostics.CodeAnalysis;
using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using Rti.Dds.Core;
using Rti.Dds.Publication;

namespace ElviLor.Enc.Net;

/// <summary>
/// 전송할 샘플 데이터를 추상화합니다.
/// </summary>
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public class SampleData<TSample> : ISampleData<TSample> where TSample : class, IEquatable<TSample> {
    private DataWriter<TSample>? dataWriter {  get; init; } = null;
    public TSample Message { get; init; } = null!;
    public WriteParams Params { get; init; } = null!;

    private ILogger Logger { get; init; } = DefaultLoggerFactory.CreateLogger<SampleData<TSample>>();
    private int _disposed;

    public static ISampleData<TSample> Create(DataWriter<TSample>? writer, TSample message, WriteParams? writerParams = null) {
        ArgumentNullException.ThrowIfNull(writer, nameof(writer));
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        // Without caller parameters a default WriteParams is used, and its handle is then set from
        // registration.
        writerParams ??= new WriteParams();

        InstanceHandle instance = writer.RegisterInstance(
            message,
            writerParams
        );

        // A caller-supplied WriteParams is changed in place, so a shared object also carries this
        // handle.
        writerParams.InstanceHandle = instance;

        return new SampleData<TSample> {
            dataWriter = writer,
            Message    = message,
            Params     = writerParams
        };
    }

    public void Write() {
        try {
            // Writes with Params, which carries the handle registered in Create.
            dataWriter?.Write(Message, Params);
        } catch (Exception ex) {
            Logger?.Error("DataWriter", "Data Writer Exception", ex, null,
                ("Message", ex.Message));
        }
    }

    public void Flush() {
        try {
            dataWriter?.Flush();
        } catch (Exception ex) {
            Logger?.Error("DataWriter", "Data Writer Exception", ex, null,
                ("Message", ex.Message));
        }
    }

    public void Dispose() {
        // Exchange lets only the first call unregister; later or concurrent calls return without
        // touching the writer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        dataWriter?.UnregisterInstance(Params.InstanceHandle);
        GC.SuppressFinalize(this);
    }
}
