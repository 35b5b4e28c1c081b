/*
 * Converts object graphs to and from CDR bytes by reflection. For each value it tries, in order, a
 * matching member converter, the enum rule, the primitive rule, and otherwise recurses into the
 * type's serializable members. SizeOfValue, WriteValue and ReadValue follow the same order, so a
 * computed size matches the bytes written for the same object. Alignment is measured from a
 * counter that starts at 0 after the optional 4-byte encapsulation header. Converters call back
 * into WriteUInt32, Align and the recursive value methods with that same counter. The converter
 * list is replaced as a whole, and a version number invalidates cached lookups.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// OMG CDR(Common Data Representation) 인코딩 커넥터(Connector).
    /// </summary>    
    public sealed class CdrSerializer
{
        private static readonly Microsoft.Extensions.Logging.ILogger logger = ElviLor.Enc.Common.DefaultLoggerFactory.CreateLogger<CdrSerializer>();
        /// <summary>
        /// Only RegisterConverter takes this lock, so concurrent registrations cannot overwrite
        /// each other's copied array. Lookups read the volatile array without locking.
        /// </summary>
        private readonly object converterLock = new();
        public CdrEncodingKind EncodingKind { get; }
        public bool IsLittleEndian { get; }
        public bool EmitEncapsulationHeader { get; }
        public Encoding StringEncoding { get; }
        /// <summary>
        /// Caps primitive alignment. Under Xcdr1 an 8-byte long or double aligns to 8; otherwise
        /// everything aligns to at most 4. For example, a double at position 4 starts at 8 under
        /// Xcdr1 and at 4 under Xcdr2.
        /// </summary>
        public int MaxAlignment => EncodingKind == CdrEncodingKind.Xcdr1 ? 8 : 4;

        /// <summary>
        /// Incremented on every successful registration. Cache entries tagged with an older value
        /// are resolved again in TryGetConverter.
        /// </summary>
        private int converterVersion = 0;
        /// <summary>
        /// Never changed in place. RegisterConverter publishes a new array, so a reader still
        /// iterating an earlier reference sees a complete list.
        /// </summary>
        private volatile ICdrMemberConverter[] converters;
        /// <summary>
        /// Keyed by value type plus member, with member possibly null. The value records the
        /// version it was resolved under, and the converter found, which is null when none matched.
        /// </summary>
        private readonly ConcurrentDictionary<(Type type, MemberInfo member), (int version, ICdrMemberConverter converter)> converterCache = new();

        /// <summary>
        /// Second byte of the encapsulation header, chosen by encoding kind and byte order. Any
        /// other kind falls back to the same byte as Xcdr2 little-endian.
        /// </summary>
        private byte HeaderIdentifier => (EncodingKind, IsLittleEndian) switch
        {
            (CdrEncodingKind.Xcdr1, true) => 0x01,
            (CdrEncodingKind.Xcdr1, false) => 0x00,
            (CdrEncodingKind.Xcdr2, true) => 0x07,
            (CdrEncodingKind.Xcdr2, false) => 0x06,
            _ => 0x07,
        };

        public CdrSerializer(CdrEncodingKind encodingKind = CdrEncodingKind.Xcdr1, bool isLittleEndian = true,
            bool emitEncapsulationHeader = true, Encoding? stringEncoding = null)
        {
            EncodingKind = encodingKind;
            IsLittleEndian = isLittleEndian;
            EmitEncapsulationHeader = emitEncapsulationHeader;
            StringEncoding = stringEncoding ?? Encoding.UTF8;
            // Built-in converters, tried in this order after any registered ones.
            converters = [new CdrSequenceConverter(), new CdrStringConverter(), new CdrArrayConverter()];
        }

        /// <summary>    
        /// 사용자 정의 멤버 컨버터를 등록합니다. <see cref="ICdrMemberConverter.CanConvert"/>가 <c>true</c>를
        /// 반환하는 첫 컨버터가 우선 적용되므로 내장 컨버터보다 먼저 검사됩니다.
        /// 이 메서드는 스레드 안전하게 호출할 수 있으나, 대량의 인코딩이 진행 중일 때 호출하면 진행 중이던
        /// 작업의 컨버터 조회 결과가 갱신 전/후로 엇갈려 쓰일 수 있으므로, 일반적으로는 인코딩 시작 전에
        /// 등록을 마치는 것을 권장합니다.
        /// </summary>        
        public void RegisterConverter(ICdrMemberConverter converter)
        {
            ArgumentNullException.ThrowIfNull(converter);

            lock (converterLock)
            {
                // Duplicates are detected by concrete runtime type. A second instance of an
                // already-registered converter class is ignored, even if it is configured
                // differently.
                if (converters.Any(c => c.GetType() == converter.GetType()))
                {
                    return;
                }
                // The new converter goes to index 0, so the most recent registration wins over
                // earlier ones and over the built-ins.
                var updated = new ICdrMemberConverter[converters.Length + 1];
                updated[0] = converter;
                Array.Copy(converters, 0, updated, 1, converters.Length);
                converters = updated;
                // A lookup that races with this and stores a result afterwards tags it with the
                // old version, so it is resolved again on the next call.
                Interlocked.Increment(ref converterVersion);
                converterCache.Clear();
            }
        }

        /// <summary>
        /// A null source yields 0 with no header bytes, matching Encode, which writes nothing for
        /// null. Otherwise the body is measured from 0, as EncodeDirect counts it, and 4 header
        /// bytes are added. Example: a byte member followed by an int member gives 1, padded to 4,
        /// plus 4, which is 8, and then 12 with the header.
        /// </summary>
        public int SizeOf(object? source)
        {
            if (source is null) return 0;
            int size = 0;
            SizeOfValue(source.GetType(), source, null, ref size);
            return size + (EmitEncapsulationHeader ? 4 : 0);
        }
        public bool Encode(object? source, out IReadOnlyRentedBuffer<byte> buffer)
        {
            if (source is null)
            {
                buffer = RentedBuffer.Empty;
                return false;
            }
            // Pre-sizes the rented buffer from SizeOf, with a floor of 64 bytes. On success the
            // caller owns the returned buffer and must dispose it. On false or on an exception it
            // is disposed here.
            var writable = RentedBuffer.Create<byte>(Math.Max(SizeOf(source), 64), true);
            try
            {
                if (EncodeDirect(source, writable))
                {
                    buffer = writable;
                    return true;
                }
                writable.Dispose();
                buffer = RentedBuffer.Empty;
                return false;
            }
            catch
            {
                writable.Dispose();
                throw;
            }
        }

        /// <summary>    
        /// 주어진 버퍼에 직접 인코딩합니다.                
        /// </summary>        
        public bool EncodeDirect(object? source, IBufferWriter<byte> buffer)
        {
            if (source is null)
                return false;

            // Exceptions are logged and reported as false. Bytes already advanced into the writer
            // before the failure remain there.
            try
            {
                if (EmitEncapsulationHeader)
                {
                    WriteHeader(buffer);
                }

                var position = 0; // 인캡슐레이션 헤더(4바이트) 이후를 0으로 시작한다.
                // Because alignment follows this counter rather than the writer's length, a writer
                // that already holds data still gets body offsets counted from 0.
                WriteValue(buffer, source.GetType(), source, null, ref position);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("CdrSerializer", "Encode Failed", ex);
            }
            return false;
        }

        public bool Decode<T>(ReadOnlySequence<byte> buffer, out T? source)
        {
            source = default;
            if (Decode(buffer, typeof(T), out var obj))
            {
                source = (T)obj!;
                return true;
            }
            return false;

        }

        /// <summary>
        /// Creates a fresh instance through Activator. A type with no usable parameterless
        /// constructor is logged and returns false, rather than throwing.
        /// </summary>
        public bool Decode(ReadOnlySequence<byte> buffer, Type sourceType, out object? source)
        {
            source = null!;
            object? instance;
            try
            {
                instance = Activator.CreateInstance(sourceType);
            }
            catch (Exception ex)
            {
                logger.Error("CdrSerializer", "Decode Failed", ex);
                return false;
            }
            if (instance is null) return false;
            if (!DecodeDirect(buffer, sourceType, instance)) return false;
            source = instance;
            return true;
        }

        /// <summary>
        /// Fills an existing target in place. Any exception, such as a short buffer, a header
        /// mismatch or a converter error, is logged and returns false, and the target may be left
        /// partly filled. Bytes after the last member are not checked.
        /// </summary>
        public bool DecodeDirect(ReadOnlySequence<byte> buffer, Type sourceType, object target)
        {
            ArgumentNullException.ThrowIfNull(target);
            try
            {
                var read = buffer;
                if (EmitEncapsulationHeader)
                {
                    ValidateHeader(read);
                    // ValidateHeader compares only the first two bytes, but all 4 header bytes are
                    // skipped before body offsets start at 0.
                    read = read.Slice(4);
                }

                var offset = 0;
                // The return value is discarded because members are set on target itself.
                ReadValue(read, sourceType, target, null, ref offset);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("CdrSerializer", "Decode Failed", ex);
                return false;
            }
        }

        /// <summary>
        /// OMG CDR 규칙에 따라, <see cref="type"/> 타입의 <see cref="value"/> 값이 인코딩될 때의 총 <see cref="size"/>를 계산합니다.
        /// <see cref="member"/>는 적용할 멤버 컨버터를 결정할 때 사용합니다.
        /// 계산이 끝나면 전달된 <see cref="size"/>에 기존 값을 더해 반환합니다.
        /// </summary>
        public void SizeOfValue(Type type, object? value, MemberInfo? member, ref int size)
        {
            // The converter check comes first, so a converter can take over a member that would
            // otherwise use the enum or primitive rule.
            if (TryGetConverter(type, member, out var converter))
            {
                converter.SizeOf(this, type, value, member, ref size);
                return;
            }
            if (type.IsEnum)
            {
                // Every enum occupies 4 bytes aligned to 4, whatever its underlying type. A
                // byte-backed enum still takes 4 bytes.
                Align(ref size, 4);
                size += 4;
                return;
            }
            var primitiveSize = GetPrimitiveSize(type);
            if (primitiveSize > 0)
            {
                // Example: a double at size 4 aligns to 8 and ends at 16 under Xcdr1. Under Xcdr2
                // it stays at 4 and ends at 12.
                Align(ref size, Math.Min(primitiveSize, MaxAlignment));
                size += primitiveSize;
                return;
            }
            // A null value is measured through an instance from BinaryUtil.InstanceOf. If that is
            // also null, the type is rejected.
            var instance = value ?? BinaryUtil.InstanceOf(type)
                ?? throw new NotSupportedException($"CDR 크기를 계산할 수 없는 타입입니다: {type}");
            // Members are visited in GetSerializableMembers order. WriteValue and ReadValue use
            // the same order, which keeps sizes and offsets in step.
            foreach (var item in BinarySerializer.GetSerializableMembers(type))
                SizeOfValue(GetMemberType(item), item.GetValue(instance), item, ref size);
        }

        /// <summary>
        /// OMG CDR 규칙에 따라 <see cref="type"/> 타입의 <see cref="value"/> 값을 <see cref="buffer"/>에 기록합니다.
        /// <see cref="position"/>은 챠일드 멤버의 재귀 호출동안에도 값을 유지해야 하므로, 누적(incremental) 변수로 전달됩니다.
        /// 인캡슐레이션 헤더가 없는 스트림 내부용으로, 초기 <see cref="position"/>은 기록 구간의 시작에서 0으로 시작해야 합니다.
        /// </summary>
        public void WriteValue(IBufferWriter<byte> buffer, Type type, object? value, MemberInfo? member, ref int position)
        {
            if (TryGetConverter(type, member, out var converter))
            {
                converter.Write(this, buffer, type, value, member, ref position);
                return;
            }
            if (type.IsEnum)
            {
                // A null enum writes 0. Convert.ToInt32 throws for a value outside the int range,
                // such as a uint-backed value above int.MaxValue.
                WriteUInt32(buffer, unchecked((uint)Convert.ToInt32(value ?? 0, System.Globalization.CultureInfo.InvariantCulture)), ref position);
                return;
            }
            var primitiveSize = GetPrimitiveSize(type);
            if (primitiveSize > 0)
            {
                WritePrimitive(buffer, type, value, primitiveSize, ref position);
                return;
            }
            var instance = value ?? BinaryUtil.InstanceOf(type)
                ?? throw new NotSupportedException($"CDR로 기록할 수 없는 타입입니다: {type}");
            foreach (var item in BinarySerializer.GetSerializableMembers(type))
                WriteValue(buffer, GetMemberType(item), item.GetValue(instance), item, ref position);
        }

        /// <summary>
        /// OMG CDR 규칙에 따라 <see cref="type"/> 타입의 값을 <see cref="buffer"/>에서 읽어 복원합니다.
        /// <see cref="offset"/>은 읽은 바이트 수만큼 증가합니다.
        /// </summary>
        public object? ReadValue(ReadOnlySequence<byte> buffer, Type type, object? existingValue, MemberInfo? member, ref int offset)
        {
            if (TryGetConverter(type, member, out var converter))
            {
                return converter.Read(this, buffer, type, existingValue, member, ref offset);
            }
            if (type.IsEnum)
            {
                // The 4 bytes are reinterpreted as int. Enum.ToObject accepts numbers that have no
                // named member.
                return Enum.ToObject(type, unchecked((int)ReadUInt32(buffer, ref offset)));
            }
            var primitiveSize = GetPrimitiveSize(type);
            if (primitiveSize > 0)
            {
                return ReadPrimitive(buffer, type, primitiveSize, ref offset);
            }
            // Reusing existingValue lets nested reference objects be filled in place. Otherwise a
            // new instance is created.
            var instance = existingValue ?? Activator.CreateInstance(type)
                ?? throw new NotSupportedException($"CDR에서 읽을 수 없는 타입입니다: {type}");
            foreach (var item in BinarySerializer.GetSerializableMembers(type))
            {
                var memberType = GetMemberType(item);
                // The current member value is passed down so converters and nested reads can fill
                // it rather than replace it.
                var current = item.GetValue(instance);
                var value = ReadValue(buffer, memberType, current, item, ref offset);
                // Read-only properties still have their bytes consumed, so later offsets stay
                // correct. Only the assignment is skipped.
                if (!CanSetValue(item))
                {
                    continue;
                }
                // A reference result identical to current was filled in place, so no set is
                // needed. Value types are always set, because current is a boxed copy and changes
                // to it would otherwise be lost.
                if (memberType.IsValueType || !ReferenceEquals(value, current))
                {
                    item.SetValue(instance, value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return instance;
        }

        /// <summary>
        /// 현재까지 쓰인 바이트 수(= <see cref="position"/>)를 <see cref="alignment"/> 경계까지 0으로 채웁니다.
        /// </summary>
        public static void WritePadding(IBufferWriter<byte> buffer, ref int position, int alignment)
        {
            // Example: position 5 with alignment 4 gives (4 - 1) % 4 = 3 pad bytes, reaching 8.
            // Position 8 gives (4 - 0) % 4 = 0.
            var pad = (alignment - position % alignment) % alignment;
            if (pad == 0)
            {
                return;
            }
            // The span is cleared explicitly because memory from GetSpan may hold earlier
            // contents.
            var span = buffer.GetSpan(pad);
            span.Slice(0, pad).Clear();
            buffer.Advance(pad);
            position += pad;
        }

        /// <summary>
        /// OMG CDR Xcdr2 규칙에 따라 현재 크기를 주어진 정렬(<see cref="alignment"/>) 크기로 계산합니다.
        /// </summary>        
        public static void Align(ref int size, int alignment)
        {
            // Same formula as WritePadding, but only the counter moves and no bytes are written.
            // Sizing and reading use it to mirror the padding that writing emits.
            size += (alignment - (size % alignment)) % alignment;
        }

        /// <summary>    
        /// <see cref="WriteUInt32"/>의 역 연산입니다. <paramref name="offset"/>을 정렬 후 증가시키며,
        /// 남은 데이터가 부족한 경우 예외를 발생시킵니다.
        /// </summary>        
        public uint ReadUInt32(ReadOnlySequence<byte> buffer, ref int offset)
        {
            Align(ref offset, 4);
            Span<byte> bytes = stackalloc byte[4];
            // Slice throws ArgumentOutOfRangeException when fewer than 4 bytes remain after the
            // aligned offset.
            buffer.Slice(offset, 4).CopyTo(bytes);
            offset += 4;
            return IsLittleEndian
                ? BinaryPrimitives.ReadUInt32LittleEndian(bytes)
                : BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        /// <summary>    
        /// 4바이트 정수를 정렬 후 기록하고 <see cref="position"/>을 기록한 바이트 수만큼 증가시킵니다.
        /// 정수는 4바이트 단위로 정렬됩니다(Xcdr1/Xcdr2 모두 4바이트).
        /// </summary>        
        public void WriteUInt32(IBufferWriter<byte> buffer, uint value, ref int position)
        {
            // Counts, lengths and enums always align to 4 under both encoding kinds, unlike
            // primitives, which follow MaxAlignment.
            WritePadding(buffer, ref position, 4);
            var span = buffer.GetSpan(4);
            if (IsLittleEndian)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt32BigEndian(span, value);
            }
            buffer.Advance(4);
            position += 4;
        }

        /// <summary>
        /// 멤버의 <see cref="Type"/>형식을 가져옵니다.
        /// </summary>        
        public static Type GetMemberType(MemberInfo member) => member switch
        {
            PropertyInfo property => property.PropertyType,
            FieldInfo field => field.FieldType,
            _ => throw new NotSupportedException($"지원하지 않는 멤버 종류입니다: {member.MemberType}"),
        };

        private bool TryGetConverter(Type type, MemberInfo? member, out ICdrMemberConverter converter)
        {
            // 직렬화 타입/멤버별 컨버터 조회 결과를 캐시한다.
            // RegisterConverter가 버전을 올리면 캐시는 갱신되므로 안전하다.
            var version = Volatile.Read(ref converterVersion);
            // Both found and not-found results are cached, so a cached null returns false without
            // scanning again. A null member forms its own key, separate from any named member.
            if (converterCache.TryGetValue((type, member!), out var cached) && cached.version == version)
            {
                converter = cached.converter;
                return converter is not null;
            }
            ICdrMemberConverter? resolved = null;
            // The first converter whose CanConvert accepts the type and member wins, following the
            // array order set by RegisterConverter.
            foreach (var item in converters)
            {
                if (item.CanConvert(type, member))
                {
                    resolved = item;
                    break;
                }
            }
            converterCache[(type, member!)] = (version, resolved!);
            converter = resolved!;
            return resolved is not null;
        }

        /// <summary>
        /// Char counts as 1 byte. Decimal, string and other non-primitive type codes return 0 and
        /// fall through to converters or member recursion.
        /// </summary>
        private static int GetPrimitiveSize(Type type) => Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean or TypeCode.SByte or TypeCode.Byte or TypeCode.Char => 1,
            TypeCode.Int16 or TypeCode.UInt16 => 2,
            TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
            TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Double => 8,
            _ => 0,
        };

        /// <summary>
        /// Fields are always treated as settable. Properties are settable only when they have a
        /// setter.
        /// </summary>
        private static bool CanSetValue(MemberInfo member) => member is not PropertyInfo property || property.CanWrite;
        /// <summary>
        /// Packs the value's raw bits into the low end of a ulong, with null becoming 0. For
        /// example, short -2 becomes 0xFFFE. A char keeps only its low 8 bits.
        /// </summary>
        private static ulong ToBits(Type type, object? value) => value switch
        {
            null => 0UL,
            bool b => b ? 1UL : 0UL,
            byte b => b,
            sbyte s => unchecked((byte)s),
            char c => (byte)c,
            short s => unchecked((ushort)s),
            ushort s => s,
            int i => unchecked((uint)i),
            uint i => i,
            float f => BitConverter.SingleToUInt32Bits(f),
            long l => unchecked((ulong)l),
            ulong u => u,
            double d => BitConverter.DoubleToUInt64Bits(d),
            _ => throw new NotSupportedException($"CDR primitive가 아닌 값입니다: {type}"),
        };

        /// <summary>
        /// Inverse of ToBits, selected by type code. Any code not listed is decoded as a double,
        /// which matches the 8-byte case of GetPrimitiveSize.
        /// </summary>
        private static object FromBits(Type type, ulong bits) => Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean => bits != 0,
            TypeCode.Byte => unchecked((byte)bits),
            TypeCode.SByte => unchecked((sbyte)(byte)bits),
            TypeCode.Char => unchecked((char)(byte)bits),
            TypeCode.Int16 => unchecked((short)(ushort)bits),
            TypeCode.UInt16 => unchecked((ushort)bits),
            TypeCode.Int32 => unchecked((int)(uint)bits),
            TypeCode.UInt32 => unchecked((uint)bits),
            TypeCode.Single => BitConverter.UInt32BitsToSingle(unchecked((uint)bits)),
            TypeCode.Int64 => unchecked((long)bits),
            TypeCode.UInt64 => bits,
            _ => BitConverter.UInt64BitsToDouble(bits),
        };

        private void WriteHeader(IBufferWriter<byte> buffer)
        {
            var span = buffer.GetSpan(4);
            // The layout is a zero byte, the identifier byte, then two zero bytes.
            span[0] = 0x00;
            span[1] = HeaderIdentifier;
            span[2] = 0x00;
            span[3] = 0x00;
            buffer.Advance(4);
        }

        private void ValidateHeader(ReadOnlySequence<byte> buffer)
        {
            // At least 4 bytes are required, although only the first two are compared.
            if (buffer.Length < 4)
            {
                throw new InvalidOperationException("인캡슐레이션 헤더를 읽기에 버퍼가 부족합니다.");
            }
            Span<byte> span = stackalloc byte[2];
            buffer.Slice(0, 2).CopyTo(span);
            if (span[0] != 0x00 || span[1] != HeaderIdentifier)
            {
                throw new InvalidOperationException(
                    $"인캡슐레이션 헤더(0x{span[0]:X2}{span[1]:X2})가 직렬화기 설정({EncodingKind}, {(IsLittleEndian ? "LE" : "BE")})과 일치하지 않습니다.");
            }
        }

        private void WritePrimitive(IBufferWriter<byte> buffer, Type type, object? value, int size, ref int position)
        {
            // The padding uses the same alignment as SizeOfValue and ReadPrimitive, so all three
            // agree on where the value starts.
            WritePadding(buffer, ref position, Math.Min(size, MaxAlignment));
            var bits = ToBits(type, value);
            var span = buffer.GetSpan(size);
            if (IsLittleEndian)
            {
                for (int i = 0; i < size; i++)
                {
                    // Example: int 0x01020304 is written as 04 03 02 01 in little-endian and as 01
                    // 02 03 04 in big-endian.
                    span[i] = unchecked((byte)(bits >> (8 * i)));
                }
            }
            else
            {
                for (int i = 0; i < size; i++)
                {
                    span[i] = unchecked((byte)(bits >> (8 * (size - 1 - i))));
                }
            }
            buffer.Advance(size);
            position += size;
        }

        private object ReadPrimitive(ReadOnlySequence<byte> buffer, Type type, int size, ref int offset)
        {
            Align(ref offset, Math.Min(size, MaxAlignment));
            var bytes = buffer.Slice(offset, size);
            // An 8-byte stack buffer covers the largest primitive; only the first size bytes are
            // used.
            Span<byte> read = stackalloc byte[8];
            var span = read[..size];
            bytes.CopyTo(span);
            offset += size;
            ulong bits = 0;
            if (IsLittleEndian)
            {
                // Walking from the last byte to the first rebuilds 04 03 02 01 into 0x01020304.
                for (int i = size - 1; i >= 0; i--)
                {
                    bits = (bits << 8) | span[i];
                }
            }
            else
            {
                for (int i = 0; i < size; i++)
                {
                    bits = (bits << 8) | span[i];
                }
            }
            return FromBits(type, bits);
        }


    }


}
