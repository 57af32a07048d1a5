using System;
using System.Collections.Generic;
using System.Reflection;

namespace RTMP
{
    /// <summary>
    /// An AMF0 object or ECMA array as read from a message
    /// </summary>
    class MessageObject
    {
        public Dictionary<string, object> KeyValues { get; } = new Dictionary<string, object>();

        /// <summary>
        /// A new T whose public properties and fields are filled from the keys of the same name
        /// </summary>
        public T Convert<T>() where T : new()
        {
            T result = new T();
            foreach (var kv in KeyValues)
            {
                // A key is matched to a property first and then to a field, by exact name. Keys
                // with no matching member and null values are skipped, so the member keeps its
                // default.
                MemberInfo member = typeof(T).GetProperty(kv.Key) ?? (MemberInfo)typeof(T).GetField(kv.Key);
                Type type = (member as PropertyInfo)?.PropertyType ?? (member as FieldInfo)?.FieldType;
                if (type == null || kv.Value == null)
                    continue;

                // A value already of the member's type is stored as it is. IConvertible values go
                // through ChangeType, so a double 3.0 becomes 3 for an int member. ChangeType
                // throws for values it cannot convert, and any other value stores null.
                object value = type.IsInstanceOfType(kv.Value) ? kv.Value
                    : kv.Value is IConvertible ? System.Convert.ChangeType(kv.Value, type) : null;
                // Properties without a setter are skipped without any error.
                if (member is PropertyInfo property && property.CanWrite)
                    property.SetValue(result, value);
                else if (member is FieldInfo field)
                    field.SetValue(result, value);
            }
            return result;
        }
    }

    /// <summary>
    /// The command object of connect, as a publishing encoder sends it
    /// </summary>
    class ConnectObject
    {
        public string app { get; set; }
        /// <summary>
        /// These defaults are sent when the caller leaves the fields unset.
        /// </summary>
        public string type { get; set; } = "nonprivate";
        public string flashVer { get; set; } = "FMLE/3.0 (compatible; CalsaNia)";
        public string tcUrl { get; set; }
    }

    /// <summary>
    /// The properties object of a server's _result or _error
    /// </summary>
    class ResultProperties
    {
        public string fmsVer { get; set; }
        public double capabilities { get; set; }
        public double mode { get; set; }
    }

    /// <summary>
    /// The information object of a server's reply: level, code and description
    /// </summary>
    class ResultInformation
    {
        public string level { get; set; }
        public string code { get; set; }
        public string description { get; set; }

        public override string ToString()
        {
            return $"{level} {code} {description}";
        }
    }

    class RTMPException : Exception
    {
        public RTMPException(string message) : base(message) { }
    }

    class HandShakeException : Exception
    {
        public HandShakeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
