/*
 * Encodes and decodes wire values on BinaryReader and BinaryWriter. Each field tag carries its
 * wire type in the low three bits. Integers are base-128 varints, with ZigZag available for signed
 * values. Strings and byte arrays carry a varint length prefix. Floats, doubles, DateTime ticks
 * and raw Guids are fixed width. Groups are bracketed by start and end tags, and an interface tag
 * is a group that opens with a 16-byte Guid. The FastForward methods use these rules to skip data
 * without decoding it.
 */
using System;
using System.IO;
using System.Text;

namespace BeldaRen.AirStream.Protocol
{
    public static class Codec
    {
        public const int WireTypeInvalid = -1;
        public const int WireTypeVarint = 0;
        public const int WireTypeFixed64 = 1;
        public const int WireTypeLengthDelimited = 2;
        public const int WireTypeGroupStart = 3;
        public const int WireTypeGroupEnd = 4;
        public const int WireTypeFixed32 = 5;
        public const int WireTypeInterfaceTag = 6;

        /// <summary>
        /// Reads tags and skips their payloads, counting nested group and interface starts. It
        /// returns after the group end that closes the current level. So a reader placed just after
        /// a group's start tag ends up just after its end tag.
        /// </summary>
        public static void FastForward(BinaryReader reader)
        {
            var groupCount = 0;

            while (true)
            {
                // Only the low three bits of the tag matter here, and the field number above them
                // is dropped.
                var wireType = (int)(Codec.ReadVarint(reader) & 0x7);

                switch (wireType)
                {
                    case WireTypeVarint:
                        Codec.ReadVarint(reader);
                        break;
                    case WireTypeFixed64:
                        reader.ReadUInt64();
                        break;
                    case WireTypeFixed32:
                        reader.ReadUInt32();
                        break;
                    case WireTypeLengthDelimited:
                        Codec.ReadBytes(reader);
                        break;
                    case WireTypeGroupStart:
                        groupCount++;
                        break;
                    case WireTypeInterfaceTag:
                        Codec.ReadGuid(reader);
                        groupCount++;
                        break;
                    case WireTypeGroupEnd:
                        if (groupCount == 0)
                        {
                            return;
                        }

                        groupCount--;
                        break;
                    default:
                        throw new AirStreamPeerException("Invalid wire type.");
                }
            }
        }

        /// <summary>
        /// Skips one value whose tag has already been read. Group and interface starts hand off to
        /// FastForward to consume everything up to the matching end. A group end has no payload to
        /// skip.
        /// </summary>
        public static void FastForwardValue(BinaryReader reader, int wireType)
        {
            switch (wireType)
            {
                case WireTypeVarint:
                    Codec.ReadVarint(reader);
                    break;
                case WireTypeFixed64:
                    reader.ReadUInt64();
                    break;
                case WireTypeFixed32:
                    reader.ReadUInt32();
                    break;
                case WireTypeLengthDelimited:
                    Codec.ReadBytes(reader);
                    break;
                case WireTypeGroupStart:
                    Codec.FastForward(reader);
                    break;
                case WireTypeInterfaceTag:
                    Codec.ReadGuid(reader);
                    Codec.FastForward(reader);
                    break;
                case WireTypeGroupEnd:
                    break;
                default:
                    throw new AirStreamPeerException("Invalid wire type.");
            }
        }

        public static string ReadString(BinaryReader reader)
        {
            var buffChars = Codec.ReadLengthPrefixed(reader);
            return Encoding.UTF8.GetString(buffChars);
        }

        /// <summary>
        /// The length prefix counts UTF-8 bytes, not characters: "é" is written as the prefix 2
        /// followed by two bytes.
        /// </summary>
        public static void WriteString(BinaryWriter writer, string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            Codec.WriteVarint(writer, bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Each byte holds 7 value bits, low group first, and a set high bit means another byte
        /// follows. Example: 0xAC gives 0x2C, then 0x02 adds 2 &lt;&lt; 7, for 300. At most ten
        /// bytes are read, because the loop stops once shift passes 63.
        /// </summary>
        public static long ReadVarint(BinaryReader reader)
        {
            var bitmask = reader.ReadByte();

            if (bitmask < 0x80)
            {
                return bitmask;
            }

            var shift = 7;
            var varInt = (ulong)(bitmask & 0x7f);

            do
            {
                bitmask = reader.ReadByte();
                varInt |= (ulong)(bitmask & 0x7f) << shift;

                shift += 7;
            } while ((bitmask & 0x80) != 0 && shift < 64);

            return (long)varInt;
        }

        /// <summary>
        /// The value is treated as unsigned, so any negative long takes ten bytes. Example: 300 is
        /// written as 0xAC 0x02.
        /// </summary>
        public static void WriteVarint(BinaryWriter writer, long val)
        {
            var uval = (ulong)val;

            do
            {
                var bitmask = (byte)(uval & 0x7F);
                uval >>= 7;

                if (uval != 0)
                {
                    bitmask |= 0x80;
                }

                writer.Write(bitmask);
            } while (uval != 0);
        }

        /// <summary>
        /// Maps signed values to unsigned ones so that small magnitudes stay short: 0 gives 0, -1
        /// gives 1, 1 gives 2. The arithmetic shift by 63 yields all ones for negatives and zero
        /// otherwise.
        /// </summary>
        public static long ZigZag(long val)
        {
            return (val << 1) ^ (val >> 63);
        }

        /// <summary>
        /// Inverts ZigZag. The mask clears the sign bit brought in by the arithmetic shift, and
        /// -(val &amp; 1) flips every bit for odd inputs. Example: 1 gives 0 ^ -1 = -1.
        /// </summary>
        public static long UnZigZag(long val)
        {
            return ((val >> 1) & (long)(ulong.MaxValue >> 1)) ^ (-(val & 1));
        }

        public static void WriteGuid(BinaryWriter writer, Guid guid)
        {
            writer.Write(guid.ToByteArray());
        }

        /// <summary>
        /// Reads a raw 16 bytes with no length prefix. If the stream holds fewer, the Guid
        /// constructor throws.
        /// </summary>
        public static Guid ReadGuid(BinaryReader reader)
        {
            return new Guid(reader.ReadBytes(16));
        }

        /// <summary>
        /// Unlike WriteGuid, this adds a varint length before the 16 bytes.
        /// </summary>
        public static void WriteLengthDelimitedGuid(BinaryWriter writer, Guid guid)
        {
            Codec.WriteBytes(writer, guid.ToByteArray());
        }

        public static Guid ReadLengthDelimitedGuid(BinaryReader reader)
        {
            return new Guid(Codec.ReadBytes(reader));
        }

        public static void WriteFloat(BinaryWriter writer, float floatValue)
        {
            writer.Write(floatValue);
        }

        public static float ReadFloat(BinaryReader reader)
        {
            return reader.ReadSingle();
        }

        public static void WriteDouble(BinaryWriter writer, double doubleValue)
        {
            writer.Write(doubleValue);
        }

        public static double ReadDouble(BinaryReader reader)
        {
            return reader.ReadDouble();
        }

        /// <summary>
        /// An Unspecified kind is taken as UTC, so ToUniversalTime leaves it unshifted. Local times
        /// are converted. The ticks are written as a fixed 8-byte integer, not as a varint.
        /// </summary>
        public static void WriteDateTime(BinaryWriter writer, DateTime value)
        {
            if (value.Kind == DateTimeKind.Unspecified)
            {
                value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }

            writer.Write(value.ToUniversalTime().Ticks);
        }

        /// <summary>
        /// Always returns Kind Utc, whatever kind was written.
        /// </summary>
        public static DateTime ReadDateTime(BinaryReader reader)
        {
            return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        public static byte[] ReadBytes(BinaryReader reader)
        {
            return Codec.ReadLengthPrefixed(reader);
        }

        /// <summary>
        /// A varint with its top bit set reads back as a negative long and is rejected. On a
        /// seekable stream the read is capped at the bytes remaining. Otherwise the bytes are
        /// collected in chunks of up to 4096, so a large stated length does not allocate everything
        /// at once. In both cases the result can be shorter than the stated length when the stream
        /// ends first.
        /// </summary>
        private static byte[] ReadLengthPrefixed(BinaryReader reader)
        {
            var length = Codec.ReadVarint(reader);

            if (length < 0 || length > int.MaxValue)
            {
                throw new AirStreamPeerException("Invalid length.");
            }

            var stream = reader.BaseStream;

            if (stream.CanSeek)
            {
                return reader.ReadBytes((int)Math.Min(length, Math.Max(0L, stream.Length - stream.Position)));
            }

            using (var buffer = new MemoryStream())
            {
                var remaining = length;

                while (remaining > 0)
                {
                    var chunk = reader.ReadBytes((int)Math.Min(remaining, 4096L));

                    // An empty chunk means the stream has ended, so the loop stops there.
                    if (chunk.Length == 0)
                    {
                        break;
                    }

                    buffer.Write(chunk, 0, chunk.Length);
                    remaining -= chunk.Length;
                }

                return buffer.ToArray();
            }
        }

        public static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            Codec.WriteVarint(writer, bytes.Length);

            writer.Write(bytes);
        }

        /// <summary>
        /// Copies the Guid struct's in-memory bytes one at a time through a pointer. Marshal.SizeOf
        /// sets how many bytes are copied.
        /// </summary>
        public static unsafe byte[] GetPlatformGuidBytes(Guid guid)
        {
            var p = (byte*)&guid;
            var length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Guid));
            var a = new byte[length];

            for (var i = 0; i < length; i++)
            {
                a[i] = p[i];
            }

            return a;
        }
    }
}
