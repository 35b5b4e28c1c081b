/*
 * Wraps one untyped sample bound to an AnyDataWriter. Create registers the message as an instance
 * and stores the returned handle in the write parameters, Write and Flush forward to the writer,
 * and Dispose unregisters that instance. Write and Flush log exceptions through the logger instead
 * of rethrowing them.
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
public class SampleData : ISampleData {
    private AnyDataWriter? dataWriter { get; init; } = null;
    public object Message { get; init; } = null!;
    public WriteParams Params { get; init; } = null!;

    private ILogger Logger { get; init; } = DefaultLoggerFactory.CreateLogger<SampleData>();
    private int _disposed;

    public static ISampleData Create(AnyDataWriter? writer, object message, WriteParams? writerParams = null) {
        ArgumentNullException.ThrowIfNull(writer, nameof(writer));
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        // Default parameters start with a nil handle, which is replaced by the handle returned
        // from registration.
        writerParams ??= new WriteParams {
            SourceGuid = Rti.Dds.Core.Guid.Auto, InstanceHandle = InstanceHandle.Nil
        };

        InstanceHandle instance = writer.RegisterInstanceUntyped(
            message, 
            writerParams
        );

        // A caller-supplied WriteParams object is changed in place, so anyone sharing it also sees
        // the new handle.
        writerParams.InstanceHandle = instance;

        return new SampleData {
            dataWriter = writer,
            Message    = message,
            Params     = writerParams
        };
    }

    public void Write() {
        try {
            dataWriter?.WriteUntyped(
                Message, 
                Params
            );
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
        // Exchange lets only the first Dispose call through, even with concurrent callers; later
        // calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Unregisters the handle stored by Create, so the sample cannot be used for the same
        // instance after disposal.
        dataWriter?.UnregisterInstance(Params.InstanceHandle);
        GC.SuppressFinalize(this);
    }
}
