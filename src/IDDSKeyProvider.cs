/*
 * Exposes a read-only Key whose type parameter is covariant.
 */
using Rti.Dds.Core;

namespace ElviLor.Enc.Net
{
    public interface IDDSKeyProvider<out TKey>
    {
        TKey Key { get; }
    }
}
