using System;
using System.Buffers;
using System.Reflection;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// Converter for CDR serialization of class members
    /// </summary>
    public interface ICdrMemberConverter
    {
        /// <summary>
        /// Checks if this converter can handle the given member
        /// </summary>
        /// <param name="type">Type of the member</param>
        /// <param name="member">Member information</param>
        /// <returns>True if this converter can handle the member</returns>
        bool CanConvert(Type type, MemberInfo member);

        /// <summary>
        /// Calculate the CDR serialization size for a member value
        /// </summary>
        /// <param name="serializer">CDR serializer instance</param>
        /// <param name="type">Type of the member</param>
        /// <param name="value">Value to serialize</param>
        /// <param name="member">Member information</param>
        /// <param name="size">Current size (updated by this method)</param>
        void SizeOf(CdrSerializer serializer, Type type, object? value, MemberInfo member, ref int size);

        /// <summary>
        /// Write member value to CDR format buffer
        /// </summary>
        /// <param name="serializer">CDR serializer instance</param>
        /// <param name="buffer">Output buffer</param>
        /// <param name="type">Type of the member</param>
        /// <param name="value">Value to serialize</param>
        /// <param name="member">Member information</param>
        /// <param name="position">Current position in the buffer (updated by this method)</param>
        void Write(CdrSerializer serializer, IBufferWriter<byte> buffer, Type type, object? value, MemberInfo member, ref int position);

        /// <summary>
        /// Read member value from CDR format buffer
        /// </summary>
        /// <param name="serializer">CDR serializer instance</param>
        /// <param name="buffer">Input buffer</param>
        /// <param name="type">Type of the member</param>
        /// <param name="existingValue">Existing object instance (if any)</param>
        /// <param name="member">Member information</param>
        /// <param name="offset">Current offset in the buffer (updated by this method)</param>
        /// <returns>Deserialized member value</returns>
        object? Read(CdrSerializer serializer, ReadOnlySequence<byte> buffer, Type type, object? existingValue, MemberInfo member, ref int offset);
    }
}
