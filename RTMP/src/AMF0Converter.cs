/*
 * Converts between CLR values and AMF0 bytes. SerializeProperty picks a marker from the runtime
 * type and recurses through dictionaries and reflected objects. DeserializeProperty walks the
 * array with a shared ref offset, and each call consumes one value and leaves offset at the next.
 * Strings and member names share GetName's 2-byte length prefix, and objects and ECMA arrays end
 * with ObjectEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RTMP
{
    /// <summary>
    /// Reads and writes AMF0 values, the encoding of RTMP commands and data messages
    /// </summary>
    static class AMF0Converter
    {
        /// <summary>
        /// Any marker byte outside this set makes DeserializeProperty throw an RTMPException.
        /// </summary>
        private enum Marker : byte
        {
            Number = 0x00,
            Boolean = 0x01,
            String = 0x02,
            Object = 0x03,
            Null = 0x05,
            Undefined = 0x06,
            EcmaArray = 0x08,
            ObjectEnd = 0x09,
            StrictArray = 0x0A
        }

        /// <summary>An AMF0 string value</summary>
        public static byte[] GetBytes(string value)
        {
            var bytes = new List<byte> { (byte)Marker.String };
            bytes.AddRange(GetName(value));
            return bytes.ToArray();
        }

        /// <summary>An AMF0 number value</summary>
        public static byte[] GetBytes(double value)
        {
            var bytes = new List<byte> { (byte)Marker.Number };
            // AMF0 numbers are big-endian IEEE doubles, and reversing BitConverter's bytes gives
            // that order on little-endian machines, e.g. 1.0 is written 00 3F F0 00 00 00 00 00
            // 00.
            bytes.AddRange(BitConverter.GetBytes(value).Reverse());
            return bytes.ToArray();
        }

        /// <summary>AMF0 null, or an AMF0 object of the public members of value</summary>
        public static byte[] Serialize(object value)
        {
            if (value == null)
            {
                return new[] { (byte)Marker.Null };
            }

            var bytes = new List<byte> { (byte)Marker.Object };
            // Readable non-indexed properties and public fields become named entries in reflection
            // order; methods, events and indexers are skipped.
            foreach (var member in value.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                if (member is PropertyInfo property && property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    bytes.AddRange(SerializeProperty(property.Name, property.GetValue(value)));
                }
                else if (member is FieldInfo field)
                {
                    bytes.AddRange(SerializeProperty(field.Name, field.GetValue(value)));
                }
            }
            bytes.AddRange(ObjectEnd);
            return bytes.ToArray();
        }

        /// <summary>
        /// One value typed by its CLR type, preceded by its name when it is a member of an object or array
        /// </summary>
        public static byte[] SerializeProperty(string name, object value)
        {
            var bytes = new List<byte>();
            if (name != null)
            {
                bytes.AddRange(GetName(name));
            }

            // Order matters: string and bool are also IConvertible, so they must match before the
            // numeric case. A Dictionary is not IConvertible and would otherwise fall to default
            // as a reflected object.
            switch (value)
            {
                case null:
                    bytes.Add((byte)Marker.Null);
                    break;
                case bool boolean:
                    bytes.Add((byte)Marker.Boolean);
                    bytes.Add((byte)(boolean ? 1 : 0));
                    break;
                case string text:
                    bytes.AddRange(GetBytes(text));
                    break;
                case Dictionary<string, object> dictionary:
                    bytes.Add((byte)Marker.EcmaArray);
                    bytes.AddRange(RTMPChunk.BigEndian((uint)dictionary.Count, 4));
                    foreach (var kv in dictionary)
                    {
                        bytes.AddRange(SerializeProperty(kv.Key, kv.Value));
                    }
                    bytes.AddRange(ObjectEnd);
                    break;
                case IConvertible number when !(value is char) && !(value is DateTime):
                    bytes.AddRange(GetBytes(Convert.ToDouble(number)));
                    break;
                default:
                    bytes.AddRange(Serialize(value));
                    break;
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads one AMF0 value: number as double, boolean, string, object or ECMA array as MessageObject,
        /// null or undefined as null, strict array as object[]
        /// </summary>
        public static object DeserializeProperty(byte[] data, ref int offset)
        {
            if (offset >= data.Length)
            {
                throw new RTMPException("AMF0 value expected past the end of the message");
            }

            Marker marker = (Marker)data[offset++];
            switch (marker)
            {
                case Marker.Number:
                    double number = BitConverter.ToDouble(data.Skip(offset).Take(8).Reverse().ToArray(), 0);
                    offset += 8;
                    return number;
                case Marker.Boolean:
                    return data[offset++] != 0;
                case Marker.String:
                    return ReadName(data, ref offset);
                case Marker.EcmaArray:
                    // The count is skipped, so entries are read up to the 00 00 09 terminator
                    // exactly as for an object.
                    offset += 4; // count: the end marker closes the array
                    goto case Marker.Object;
                case Marker.Object:
                    var obj = new MessageObject();
                    // An empty key followed by marker 0x09 ends the object, so the message must
                    // hold that full terminator.
                    while (!(data[offset] == 0 && data[offset + 1] == 0 && data[offset + 2] == (byte)Marker.ObjectEnd))
                    {
                        string key = ReadName(data, ref offset);
                        // A duplicate key keeps the last value read.
                        obj.KeyValues[key] = DeserializeProperty(data, ref offset);
                    }
                    offset += 3;
                    return obj;
                case Marker.Null:
                case Marker.Undefined:
                    return null;
                case Marker.StrictArray:
                    // The big-endian count sizes the array, and each item is read as an unnamed
                    // value.
                    var items = new object[RTMPChunk.ReadBigEndian(data, offset, 4)];
                    offset += 4;
                    for (int i = 0; i < items.Length; i++)
                    {
                        items[i] = DeserializeProperty(data, ref offset);
                    }
                    return items;
                default:
                    throw new RTMPException($"Unsupported AMF0 type {marker}");
            }
        }

        private static readonly byte[] ObjectEnd = { 0, 0, (byte)Marker.ObjectEnd };

        private static byte[] GetName(string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value);
            // The prefix is the UTF-8 byte length, not the character count, e.g. "é" gives 00 02
            // C3 A9.
            var bytes = new List<byte> { (byte)(text.Length >> 8), (byte)text.Length };
            bytes.AddRange(text);
            return bytes.ToArray();
        }

        private static string ReadName(byte[] data, ref int offset)
        {
            int length = data[offset] << 8 | data[offset + 1];
            string text = Encoding.UTF8.GetString(data, offset + 2, length);
            offset += 2 + length;
            return text;
        }
    }
}
