/*
 * Exposes an untyped AnyDataReader so callers need no sample type.
 */
using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net
{
    public interface IDataReader
    {
        AnyDataReader Reader { get; }
    }
}
