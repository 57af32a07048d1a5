/*
 * Builds and parses the AMF0 bodies of RTMP command messages. Each body starts with a command name
 * string and a numeric transaction ID. The base Command writes those two fields, and each subclass
 * calls base.Serialize first and then appends its own fields. Parsing runs the other way:
 * Command.Deserialize reads the two leading fields, picks a subclass by name and passes it the
 * shared offset so it reads the rest. The name sent on the wire defaults to the class name, so
 * these class names must match the protocol's command names exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RTMP
{
    /// <summary>
    /// Base of every command. Subclasses must begin their Serialize output with base.Serialize() so
    /// that the name and transaction ID lead the body.
    /// </summary>
    class Command : RTMPMessage
    {
        /// <summary>
        /// When no name has been set, this falls back to the runtime class name, so an unset
        /// _result instance reports "_result". Setting a name changes only what gets serialized,
        /// because Deserialize dispatches on the string read from the wire.
        /// </summary>
        public string CommandName { get { return commandName == null ? this.GetType().Name : commandName; } set { commandName = value; } }
        private string commandName;
        public int TransactionID { get; set; }

        /// <summary>
        /// Writes the name as an AMF0 string and the ID as an AMF0 number, so transaction ID 1 goes
        /// out as 1.0.
        /// </summary>
        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(AMF0Converter.GetBytes(this.CommandName));
            bytes.AddRange(AMF0Converter.GetBytes((double)this.TransactionID));
            return bytes.ToArray();
        }
        /// <summary>
        /// Reads the two common fields at offset and advances it, then returns the subclass parsed
        /// from the remaining fields. Throws RTMPException when either field is missing or has the
        /// wrong type.
        /// </summary>
        internal static Command Deserialize(byte[] payload, ref int offset)
        {
            var commandName = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (commandName == null)
            {
                throw new RTMPException("Failed to deserialize command name");
            }
            if (commandName.GetType() != typeof(string))
            {
                throw new RTMPException("Expected first command field to be string");
            }

            var transactionIDdbl = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (transactionIDdbl == null)
            {
                throw new RTMPException("Failed to deserialize command transaction id");
            }
            if (transactionIDdbl.GetType() != typeof(double))
            {
                throw new RTMPException("Expected second command field to be number");
            }

            var cName = (string)commandName;
            // The cast truncates the double toward zero, so 3.0 becomes 3 and 2.9 would become 2.
            var id = (int)(double)transactionIDdbl;

            // Only the names listed below are parsed; any other name yields null, so callers must
            // check the result.
            switch (cName)
            {
                case nameof(_error):
                    return _error.Deserialize(payload, ref offset, id);
                case nameof(connect):
                    // connect takes offset by value, so the caller's offset stays where the name
                    // and ID ended.
                    return connect.Deserialize(payload, offset);
                case nameof(_result):
                    return _result.Deserialize(payload, ref offset, id);
                case nameof(releaseStream):
                    return releaseStream.Deserialize(payload, ref offset, id);
                case "onFCPublish":
                    return onFCPublish.Deserialize(payload, ref offset, id);
                case "onFCUnpublish":
                    return onFCUnpublish.Deserialize(payload, ref offset, id);
                case "onStatus":
                    return onStatus.Deserialize(payload, ref offset, id);

                default:
                    return null;
            }
        }
    }

    class connect : Command
    {
        /// <summary>
        /// Deserialize builds its result through this constructor, so a parsed connect also reports
        /// ID 1 whatever ID the wire carried.
        /// </summary>
        public connect() { TransactionID = 1; }

        public ConnectObject CommandObject { get; set; }

        /// <summary>
        /// Expects the next field to be an AMF0 object; the cast throws InvalidCastException if the
        /// field holds any other type.
        /// </summary>
        internal static connect Deserialize(byte[] payload, int offset)
        {
            var obj = (MessageObject)AMF0Converter.DeserializeProperty(payload, ref offset);

            return new connect { CommandObject = obj.Convert<ConnectObject>() };
        }


        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            // Appends the command object after the name and ID, in the order Deserialize reads
            // them.
            bytes.AddRange(AMF0Converter.Serialize(CommandObject));
            return bytes.ToArray();
        }
    }

    class createStream : Command
    {
        public createStream()
        {
        }

        /// <summary>
        /// The one field after the ID is read only to move offset past the command object slot,
        /// which this command sends empty.
        /// </summary>
        internal static createStream Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var skipNull = AMF0Converter.DeserializeProperty(payload, ref offset);
            return new createStream { TransactionID = transactionId };
        }
        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            // Fills the command object slot with null; Deserialize reads this value and discards
            // it.
            bytes.AddRange(AMF0Converter.Serialize(null));
            return bytes.ToArray();
        }
    }

    class deleteStream : Command
    {
        public deleteStream()
        {
        }

        /// <summary>
        /// Sent as an AMF0 number after the null slot. Parsing casts the double to uint, so 1.0
        /// becomes 1.
        /// </summary>
        public uint StreamId { get; set; }

        internal static deleteStream Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var skipNull = AMF0Converter.DeserializeProperty(payload, ref offset);
            var streamId = AMF0Converter.DeserializeProperty(payload, ref offset);
            return new deleteStream { TransactionID = transactionId, StreamId = (uint)(double)streamId };
        }
        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes((double)StreamId));
            return bytes.ToArray();
        }
    }

    /// <summary>
    /// Common layout of server replies: a properties object followed by an information value that
    /// is kept as a plain object.
    /// </summary>
    class serverMessage : Command
    {
        public ResultProperties Properties { get; set; }
        public object Information { get; set; }

        internal static serverMessage Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var properties = (MessageObject)AMF0Converter.DeserializeProperty(payload, ref offset);
            var information = AMF0Converter.DeserializeProperty(payload, ref offset);
            // A null properties field leaves Properties null instead of failing. Information keeps
            // whatever object the converter produced.
            return new serverMessage { TransactionID = transactionId, Properties = properties?.Convert<ResultProperties>(), Information = information };
        }

        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            bytes.AddRange(AMF0Converter.Serialize(this.Properties));
            // Information is written as an unnamed value after the properties object, mirroring
            // the two reads in Deserialize.
            bytes.AddRange(AMF0Converter.SerializeProperty(null, this.Information));
            return bytes.ToArray();
        }
    }

    /// <summary>
    /// Copies the parsed fields into a _result instance so that CommandName reports "_result" and
    /// callers can tell success apart from _error by type.
    /// </summary>
    class _result : serverMessage
    {
        internal static _result Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var baseResult = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new _result
            {
                TransactionID = transactionId,
                Properties = baseResult.Properties,
                Information = baseResult.Information
            };
        }
    }
    /// <summary>
    /// Same layout as _result. The separate type serializes under the name "_error" and lets
    /// callers match on it.
    /// </summary>
    class _error : serverMessage
    {
        internal static _error Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var baseResult = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new _error
            {
                TransactionID = transactionId,
                Properties = baseResult.Properties,
                Information = baseResult.Information
            };
        }
    }

    class onFCPublish : serverMessage
    {
        /// <summary>
        /// The cast works because Deserialize stores a converted ResultInformation in Information.
        /// If Information is set to any other type, this getter throws InvalidCastException.
        /// </summary>
        public ResultInformation InformationObj
        {
            get
            {
                if (Information != null) return (ResultInformation)Information;
                return null;

            }
        }
        /// <summary>
        /// Hides serverMessage.Deserialize. It parses with the base method, then converts the
        /// information object into ResultInformation; a null information value stays null, and a
        /// non-object value makes the MessageObject cast throw.
        /// </summary>
        internal new static onFCPublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var baseResult = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new onFCPublish
            {
                TransactionID = transactionId,
                Properties = baseResult.Properties,
                Information = baseResult.Information == null ? null : ((MessageObject)baseResult.Information).Convert<ResultInformation>()
            };
        }
    }
    class onFCUnpublish : serverMessage
    {
        public ResultInformation InformationObj
        {
            get
            {
                if (Information != null) return (ResultInformation)Information;
                return null;
            }
        }
        /// <summary>
        /// Parses the same way as onFCPublish, but produces the onFCUnpublish type and name.
        /// </summary>
        internal new static onFCUnpublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var baseResult = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new onFCUnpublish
            {
                TransactionID = transactionId,
                Properties = baseResult.Properties,
                Information = baseResult.Information == null ? null : ((MessageObject)baseResult.Information).Convert<ResultInformation>()
            };
        }
    }
    class onStatus : serverMessage
    {
        public ResultInformation InformationObj
        {
            get
            {
                // A null Information casts to null, so this getter also returns null when no
                // information object came with the message.
                return (ResultInformation)Information;
            }
        }
        /// <summary>
        /// Parses the same way as onFCPublish, converting the information object into
        /// ResultInformation.
        /// </summary>
        internal new static onStatus Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var baseResult = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new onStatus
            {
                TransactionID = transactionId,
                Properties = baseResult.Properties,
                Information = baseResult.Information == null ? null : ((MessageObject)baseResult.Information).Convert<ResultInformation>()
            };
        }
    }
    /// <summary>
    /// Shares its layout with FCPublish and FCUnpublish: a null command object slot, then the play
    /// path string.
    /// </summary>
    class releaseStream : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(this.PlayPath));

            return bytes.ToArray();
        }

        internal static releaseStream Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var skipNull = AMF0Converter.DeserializeProperty(payload, ref offset);
            var playpath = AMF0Converter.DeserializeProperty(payload, ref offset);
            // Throws RTMPException if the play path field holds a value that is not a string.
            if (playpath.GetType() != typeof(string))
            {
                throw new RTMPException("releaseStream Playpath object not string");
            }

            return new releaseStream { TransactionID = transactionId, PlayPath = (string)playpath };
        }
    }

    /// <summary>
    /// Same wire layout as releaseStream, sent under the name FCUnpublish.
    /// </summary>
    class FCUnpublish : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(this.PlayPath));

            return bytes.ToArray();
        }

        internal static FCUnpublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var skipNull = AMF0Converter.DeserializeProperty(payload, ref offset);
            var playpath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playpath.GetType() != typeof(string))
            {
                throw new RTMPException("FCUnpublish Playpath object not string");
            }

            return new FCUnpublish { TransactionID = transactionId, PlayPath = (string)playpath };
        }
    }

    /// <summary>
    /// Same wire layout as releaseStream, sent under the name FCPublish.
    /// </summary>
    class FCPublish : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(this.PlayPath));

            return bytes.ToArray();
        }

        internal static FCPublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var skipNull = AMF0Converter.DeserializeProperty(payload, ref offset);
            var playpath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playpath.GetType() != typeof(string))
            {
                throw new RTMPException("FCPublish Playpath object not string");
            }

            return new FCPublish { TransactionID = transactionId, PlayPath = (string)playpath };
        }
    }

    class publish : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(base.Serialize());
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(this.PlayPath));
            // The publish type is always written as "live". Deserialize reads this third field and
            // discards it, so a parsed publish keeps only the play path.
            bytes.AddRange(AMF0Converter.GetBytes("live"));

            return bytes.ToArray();
        }

        internal static publish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            var skipNull = AMF0Converter.DeserializeProperty(payload, ref offset);
            var playpath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playpath.GetType() != typeof(string))
            {
                throw new RTMPException("Publish Playpath object not string");
            }
            var skipLive = AMF0Converter.DeserializeProperty(payload, ref offset);

            return new publish { TransactionID = transactionId, PlayPath = (string)playpath };
        }
    }
}
