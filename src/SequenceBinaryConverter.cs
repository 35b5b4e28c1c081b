/*
 * Serializes and deserializes members whose type is or implements Omg.Types.ISequence<T>. The
 * aligned binary layout is padding, then a 4-byte count, then the elements, then, for bounded
 * members, zero fill up to the bound. SizeOf, Write and Read follow this same layout, and each
 * element is handed to BinarySerializer.
 */
using System;
using System.Buffers;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;

namespace ElviLor.Enc.Net;

public sealed class SequenceBinaryConverter : DdsBinaryConverterBase
{
	public override bool CanConvert(Type type, MemberInfo member)
	{
		return TryGetElementType(type, out _);
	}

	public override void SizeOf(Type type, MemberInfo member, int align, bool isDefaultAlign, ref int size)
	{
		// The element type is only found for types that CanConvert accepts.
		TryGetElementType(type, out var elementType);
		size += CountPadding(size, align);
		size += 4; // _maximum
		int bound = GetBound(member);
		// Unbounded sequences add only the padding and the count. For example, a bound of 5 with
		// 4-byte elements adds 20 more bytes.
		if (bound > 0)
		{
			size += GetElementSize(elementType, align, isDefaultAlign) * bound;
		}
	}

	public override int Write(IBufferWriter<byte> buffer, Type type, object? value, MemberInfo member, int align,
		bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int currentPosition)
	{
		TryGetElementType(type, out var elementType);
		int saved = currentPosition;
		currentPosition += BinaryUtil.UpdatePadding(buffer, CountPadding(currentPosition, align));

		int bound = GetBound(member);
		int count = 0;
		// The first pass counts the elements and the second writes them, so the enumerable is
		// walked twice.
		if (value is IEnumerable enumerable)
		{
			foreach (var _ in enumerable)
			{
				count++;
			}
		}

		if (bound > 0 && count > bound)
		{
			// For example, 7 items with a bound of 5 write a count of 5, and the loop below stops
			// after five elements.
			count = bound;
		}

		WriteCount(buffer, count, isLittleEndian);
		currentPosition += 4;

		if (value is IEnumerable values)
		{
			int written = 0;
			foreach (var v in values)
			{
				if (written >= count)
				{
					break;
				}

				BinarySerializer.EncodeAt(v, align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition,
					buffer);
				written++;
			}
		}

		if (bound > count)
		{
			// For example, a bound of 5 with 3 items and 4-byte elements adds 8 zero bytes, so the
			// written size matches SizeOf.
			int remaining = (bound - count) * GetElementSize(elementType, align, isDefaultAlign);
			ZeroFill(buffer, remaining);
			currentPosition += Math.Max(remaining, 0);
		}

		// The byte total includes the leading padding, measured from the saved start position.
		return currentPosition - saved;
	}

	public override int Read(ReadOnlySequence<byte> buffer, Type type, object target, MemberInfo member, int align,
		bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int offset)
	{
		TryGetElementType(type, out var elementType);
		int saved = offset;
		offset += CountPadding(offset, align);
		int count = ReadCount(buffer, offset, isLittleEndian);
		offset += 4;

		// 선언된 count가 잔여 버퍼 길이를 넘으면 조기 거부한다.
		if (count < 0 || count > buffer.Length - offset)
		{
			throw new InvalidDataException($"시퀀스 count({count})가 잔여 버퍼 길이를 벗어납니다.");
		}

		int bound = GetBound(member);
		// When the stated count is above the bound, only bound elements are read.
		int toRead = bound > 0 ? Math.Min(count, bound) : count;

		var list = member.GetValue(target) as IList;
		if (list != null)
		{
			// Existing list contents are replaced, not appended to.
			list.Clear();
			for (int i = 0; i < toRead; i++)
			{
				if (IsPrimitiveElement(elementType))
				{
					list.Add(ReadPrimitiveElement(buffer, elementType, align, isLittleEndian, ref offset));
				}
				else
				{
					object? element = Activator.CreateInstance(elementType);
					if (element is null)
					{
						break;
					}

					BinarySerializer.DecodeAt(buffer, elementType, element, align, isDefaultAlign,
						isLittleEndian, encoding, ref offset);
					list.Add(element);
				}
			}
		}
		else
		{
			toRead = 0; // sink: 읽지 못한 원소도 건너뛴다
		}

		// Skips the space that was not read. With a bound of 5, a count of 3 and a list target,
		// the offset moves past 2 element sizes, which matches the zero fill on write. An
		// unbounded member with no list target skips count elements.
		int total = bound > 0 ? bound : count;
		if (total > toRead)
		{
			offset += (total - toRead) * GetElementSize(elementType, align, isDefaultAlign);
		}

		return offset - saved;
	}

	private static bool TryGetElementType(Type type, out Type elementType)
	{
		elementType = null!;
		// The type itself is checked first, then its interfaces, and the first matching interface
		// supplies the element type.
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Omg.Types.ISequence<>))
		{
			elementType = type.GetGenericArguments()[0];
			return true;
		}

		foreach (var i in type.GetInterfaces())
		{
			if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(Omg.Types.ISequence<>))
			{
				elementType = i.GetGenericArguments()[0];
				return true;
			}
		}

		return false;
	}
}
