/*
 * Declares XCDR encoding kinds and content flags; All combines User and Encrypted.
 */
namespace ElviLor.Enc.Net
{
    public enum CdrEncodingKind
    {
        Xcdr1,
        Xcdr2
    }

    [Flags]
    public enum ContentKind
    {
        None = 0,
        Default = 0,
        User = 1,
        Encrypted = 2,
        All = User | Encrypted
    }
}
