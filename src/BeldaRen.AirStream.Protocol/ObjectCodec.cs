/*
 * Encodes typed values as keyed fields and decodes them again. Writing picks the encoding from the
 * declared .NET type; reading picks it from the wire type, refined by the declared type. An array
 * becomes a group: its length as field 0, then its elements numbered from 1. An interface value
 * carries a data-interface Guid, then its slot properties as fields, then a group-end key.
 * ReadFields loops over the keys, skips fields the caller does not know, and recurses through
 * ReadValue, ReadArray and ReadObject. Reflection lookups are cached in static concurrent
 * dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BeldaRen.AirStream.Protocol
{
    /// <summary>
    /// Writes and reads typed values as Codec fields: a varint key (field number shifted by three, or'ed with the wire
    /// type) followed by the value. Arrays and data objects are groups; a data object opens with its interface tag.
    /// </summary>
    internal static class ObjectCodec
    {
        private static readonly ConcurrentDictionary<Type, Dictionary<int, PropertyInfo>> _slots = new ConcurrentDictionary<Type, Dictionary<int, PropertyInfo>>();
        /// <summary>
        /// Maps each Guid to its Guid-tagged, non-generic interface, built once from the assemblies
        /// loaded when ResolveInterface first needs it; assemblies loaded later are not included.
        /// </summary>
        private static readonly Lazy<ConcurrentDictionary<Guid, Type>> _interfaces = new Lazy<ConcurrentDictionary<Guid, Type>>(FindInterfaces);

        private static readonly ConcurrentDictionary<Type, Guid> _ids = new ConcurrentDictionary<Type, Guid>();
        /// <summary>
        /// Keyed by (concrete type, data interface): maps each slot number to the concrete type's
        /// property of the same name, which ReadObject sets.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<Type, Type>, Dictionary<int, PropertyInfo>> _setters = new ConcurrentDictionary<Tuple<Type, Type>, Dictionary<int, PropertyInfo>>();
        /// <summary>
        /// Keyed by (runtime type, declared interface): the data interface that is actually sent,
        /// as chosen by FindDataInterface.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<Type, Type>, Type> _dataInterfaces = new ConcurrentDictionary<Tuple<Type, Type>, Type>();

        public static Guid GetInterfaceId(Type type)
        {
            return _ids.GetOrAdd(type, FindInterfaceId);
        }

        private static Guid FindInterfaceId(Type type)
        {
            // Every closed form of a generic interface shares its definition's id, so the wire
            // Guid alone cannot name the type argument; ResolveInterface relies on the declared
            // type for that.
            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            var attribute = definition.GetCustomAttribute<GuidAttribute>();
            return attribute != null ? new Guid(attribute.Value) : definition.GUID;
        }

        public static bool IsDataInterface(Type type)
        {
            // The interface and all of its bases may hold only special-name methods, that is,
            // property or event accessors; a single ordinary method fails the test.
            return type.IsInterface && new[] { type }.Concat(type.GetInterfaces()).All(t => t.GetMethods().All(m => m.IsSpecialName));
        }

        /// <summary>
        /// Gets the properties of a data interface and of its bases that carry a slot.
        /// </summary>
        public static Dictionary<int, PropertyInfo> GetSlotProperties(Type type)
        {
            // Slot numbers must be unique across the interface and its bases, because ToDictionary
            // throws on a duplicate key; properties without SlotAttribute are never sent.
            return _slots.GetOrAdd(type, t => new[] { t }.Concat(t.GetInterfaces())
                .SelectMany(i => i.GetProperties())
                .Where(p => p.GetCustomAttribute<SlotAttribute>() != null)
                .ToDictionary(p => p.GetCustomAttribute<SlotAttribute>().Slot));
        }

        public static void WriteKey(BinaryWriter writer, int field, int wireType)
        {
            // Field 5 with wire type 2 gives the key (5 << 3) | 2 = 42; ReadFields splits it with
            // key & 0x7 and key >> 3, so a wire type must fit in three bits.
            Codec.WriteVarint(writer, ((long)field << 3) | (uint)wireType);
        }

        public static void WriteField(BinaryWriter writer, int field, Type type, object value)
        {
            // A null value writes nothing, so the reader keeps its default for that field.
            if (value == null)
            {
                return;
            }

            // A Nullable<T> is encoded as its T; only its null case differs, and that case was
            // handled above.
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(string))
            {
                WriteKey(writer, field, Codec.WireTypeLengthDelimited);
                Codec.WriteString(writer, (string)value);
            }
            else if (type == typeof(byte[]))
            {
                WriteKey(writer, field, Codec.WireTypeLengthDelimited);
                Codec.WriteBytes(writer, (byte[])value);
            }
            else if (type == typeof(Guid))
            {
                WriteKey(writer, field, Codec.WireTypeLengthDelimited);
                Codec.WriteLengthDelimitedGuid(writer, (Guid)value);
            }
            else if (type == typeof(DateTime))
            {
                WriteKey(writer, field, Codec.WireTypeFixed64);
                Codec.WriteDateTime(writer, (DateTime)value);
            }
            else if (type == typeof(double))
            {
                WriteKey(writer, field, Codec.WireTypeFixed64);
                Codec.WriteDouble(writer, (double)value);
            }
            else if (type == typeof(float))
            {
                WriteKey(writer, field, Codec.WireTypeFixed32);
                Codec.WriteFloat(writer, (float)value);
            }
            else if (type == typeof(bool))
            {
                WriteKey(writer, field, Codec.WireTypeVarint);
                Codec.WriteVarint(writer, (bool)value ? 1 : 0);
            }
            else if (type == typeof(TimeSpan))
            {
                WriteKey(writer, field, Codec.WireTypeVarint);
                // TimeSpan is sent as its signed tick count through ZigZag, like the integral
                // types below.
                Codec.WriteVarint(writer, Codec.ZigZag(((TimeSpan)value).Ticks));
            }
            else if (type.IsEnum || type.IsPrimitive)
            {
                WriteKey(writer, field, Codec.WireTypeVarint);
                // Enums and primitives share one path through Convert.ToInt64, which throws
                // OverflowException for a ulong above long.MaxValue.
                Codec.WriteVarint(writer, Codec.ZigZag(Convert.ToInt64(value)));
            }
            else if (type.IsArray)
            {
                var array = (Array)value;
                var elementType = type.GetElementType();

                WriteKey(writer, field, Codec.WireTypeGroupStart);
                // The count goes first as field 0, so the reader can size the array before any
                // element arrives.
                WriteField(writer, 0, typeof(int), array.Length);

                for (var i = 0; i < array.Length; i++)
                {
                    // Elements are numbered from 1 and null ones are skipped: ["a", null, "c"]
                    // writes 0=3, 1="a", 3="c", and the reader leaves index 1 null.
                    WriteField(writer, i + 1, elementType, array.GetValue(i));
                }

                WriteKey(writer, 0, Codec.WireTypeGroupEnd);
            }
            else if (type.IsInterface)
            {
                WriteKey(writer, field, Codec.WireTypeInterfaceTag);
                // A generic interface is sent as declared; for any other interface the choice
                // depends on the runtime type and is cached.
                var dataType = type.IsGenericType ? type : _dataInterfaces.GetOrAdd(Tuple.Create(value.GetType(), type), FindDataInterface);
                Codec.WriteGuid(writer, GetInterfaceId(dataType));
                WriteObject(writer, dataType, value);
            }
            else
            {
                // Reached by classes and non-primitive structs such as decimal.
                throw new AirStreamPeerException("Type " + type + " cannot be sent.");
            }
        }

        /// <summary>
        /// Writes the slot properties of a data object, closing its group.
        /// </summary>
        public static void WriteObject(BinaryWriter writer, Type type, object value)
        {
            // Fields are written in dictionary order; the reader matches them by slot number, not
            // by position.
            foreach (var slot in GetSlotProperties(type))
            {
                WriteField(writer, slot.Key, slot.Value.PropertyType, slot.Value.GetValue(value));
            }

            WriteKey(writer, 0, Codec.WireTypeGroupEnd);
        }

        public static object ReadValue(BinaryReader reader, int wireType, Type type, IServiceObjectFactory factory)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            // A length-delimited field that is neither string nor Guid comes back as byte[]; a
            // fixed64 field comes back as double unless it is a DateTime; a fixed32 field is
            // always read as float.
            switch (wireType)
            {
                case Codec.WireTypeLengthDelimited:
                    if (type == typeof(string))
                    {
                        return Codec.ReadString(reader);
                    }

                    if (type == typeof(Guid))
                    {
                        return Codec.ReadLengthDelimitedGuid(reader);
                    }

                    return Codec.ReadBytes(reader);
                case Codec.WireTypeFixed64:
                    if (type == typeof(DateTime))
                    {
                        return Codec.ReadDateTime(reader);
                    }

                    return Codec.ReadDouble(reader);
                case Codec.WireTypeFixed32:
                    return Codec.ReadFloat(reader);
                case Codec.WireTypeVarint:
                    var raw = Codec.ReadVarint(reader);

                    if (type == typeof(bool))
                    {
                        return raw != 0;
                    }

                    if (type == typeof(TimeSpan))
                    {
                        return TimeSpan.FromTicks(Codec.UnZigZag(raw));
                    }

                    if (type.IsEnum)
                    {
                        return Enum.ToObject(type, Codec.UnZigZag(raw));
                    }

                    // Any other integral type is converted from the un-zigzagged Int64;
                    // Convert.ChangeType throws OverflowException when the value does not fit.
                    return Convert.ChangeType(Codec.UnZigZag(raw), type);
                case Codec.WireTypeGroupStart:
                    return ReadArray(reader, type.GetElementType(), factory);
                case Codec.WireTypeInterfaceTag:
                    // The Guid chooses which interface to build; an unknown or unsuitable Guid
                    // falls back to the declared type.
                    return ReadObject(reader, ResolveInterface(Codec.ReadGuid(reader), type), factory);
                default:
                    throw new AirStreamPeerException("Invalid wire type.");
            }
        }

        /// <summary>
        /// Reads fields until the end of the group, handing each to the reader of its field number.
        /// </summary>
        public static void ReadFields(BinaryReader reader, Func<int, Type> typeOfField, Action<int, object> setField, IServiceObjectFactory factory)
        {
            // The loop ends at a group-end key or at the end of the stream, whichever comes first,
            // so a stream without a final group-end key is accepted.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var key = Codec.ReadVarint(reader);
                var wireType = (int)(key & 0x7);
                var field = (int)(key >> 3);

                if (wireType == Codec.WireTypeGroupEnd)
                {
                    return;
                }

                var type = typeOfField(field);

                // The caller returns null for field numbers it does not know; those fields are
                // skipped, so unknown fields are tolerated.
                if (type == null)
                {
                    Codec.FastForwardValue(reader, wireType);
                }
                else
                {
                    setField(field, ReadValue(reader, wireType, type, factory));
                }
            }
        }

        private static Array ReadArray(BinaryReader reader, Type elementType, IServiceObjectFactory factory)
        {
            // The array starts empty, so elements that arrive before field 0, or with no field 0
            // at all, leave an empty array.
            Array array = Array.CreateInstance(elementType, 0);

            ReadFields(reader, field => field == 0 ? typeof(int) : elementType, (field, value) =>
            {
                if (field == 0)
                {
                    // A later field 0 replaces the array and discards the elements already set.
                    array = Array.CreateInstance(elementType, (int)value);
                }
                else if (field <= array.Length)
                {
                    array.SetValue(value, field - 1);
                }
            }, factory);

            return array;
        }

        private static object ReadObject(BinaryReader reader, Type type, IServiceObjectFactory factory)
        {
            var value = factory.Create(type);
            var slots = GetSlotProperties(type);
            // Values are set through the concrete type's property, so a get-only interface
            // property can still be filled when the class has a setter.
            var setters = _setters.GetOrAdd(Tuple.Create(value.GetType(), type), t => slots.ToDictionary(p => p.Key, p => t.Item1.GetProperty(p.Value.Name)));

            ReadFields(reader, field =>
                {
                    PropertyInfo property;
                    return slots.TryGetValue(field, out property) ? property.PropertyType : null;
                },
                (field, fieldValue) => setters[field].SetValue(value, fieldValue), factory);

            return value;
        }

        private static Type ResolveInterface(Guid id, Type declared)
        {
            // An exact match with the declared interface is the only way a generic interface
            // resolves, because the map holds no generic types.
            if (declared.IsInterface && GetInterfaceId(declared) == id)
            {
                return declared;
            }

            Type type;
            // A Guid that is unknown, or that names an interface not assignable to the declared
            // type, falls back to the declared type.
            return _interfaces.Value.TryGetValue(id, out type) && declared.IsAssignableFrom(type) ? type : declared;
        }

        private static Type FindDataInterface(Tuple<Type, Type> types)
        {
            var concrete = types.Item1;
            var declared = types.Item2;

            // Send the most derived data interface that the value implements, so the receiver can read all of it.
            return concrete.GetInterfaces()
                .Where(i => declared.IsAssignableFrom(i) && i.GetCustomAttribute<GuidAttribute>() != null)
                .OrderByDescending(i => i.GetInterfaces().Length)
                .FirstOrDefault() ?? declared;
        }

        private static ConcurrentDictionary<Guid, Type> FindInterfaces()
        {
            var map = new ConcurrentDictionary<Guid, Type>();

            // Dynamic assemblies are skipped, and so are the data objects that
            // ServiceObjectFactory emits.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;

                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // An assembly that only partly loads still contributes the types that did
                    // load.
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types.Where(t => t.IsInterface && !t.IsGenericType && t.GetCustomAttribute<GuidAttribute>() != null))
                {
                    // When two interfaces share a Guid, the first one found is kept.
                    map.TryAdd(GetInterfaceId(type), type);
                }
            }

            return map;
        }
    }
}
