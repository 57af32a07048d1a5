using System;
using System.Collections.Generic;

namespace RTMP
{
    /// <summary>
    /// RTMP message type ids
    /// </summary>
    enum MessageType
    {
        MT_SET_CHUNK_SIZE = 1,
        MT_ABORT = 2,
        MT_ACKNOWLEDGEMENT = 3,
        MT_USER_CONTROL = 4,
        MT_WINDOW_ACK_SIZE = 5,
        MT_SET_PEER_BANDWIDTH = 6,
        MT_AUDIO = 8,
        MT_VIDEO = 9,
        MT_DATA_AMF3 = 15,
        MT_SHARED_OBJECT_AMF3 = 16,
        MT_INV_COMMAND_AMF3 = 17,
        MT_DATA = 18,
        MT_SHARED_OBJECT = 19,
        MT_INV_COMMAND = 20,
        MT_AGGREGATE = 22
    }

    /// <summary>
    /// Chunk message header formats (the fmt field of the basic header)
    /// </summary>
    enum RTMPChunkType0
    {
        TYPE_0_FULL = 0,
        TYPE_1_NO_STREAM_ID = 1,
        TYPE_2_TIMESTAMP_ONLY = 2,
        TYPE_3_CONTINUATION = 3
    }

    class RTMPChunkHeader
    {
        public RTMPChunkType0 Format { get; set; }
    }

    /// <summary>
    /// One RTMP message and the header of the chunk it was read from
    /// </summary>
    class RTMPChunk
    {
        /// <summary>
        /// A timestamp field holding this value means the real timestamp follows in four extra
        /// bytes.
        /// </summary>
        private const uint ExtendedTimestamp = 0xFFFFFF;

        public uint ChunkStream { get; set; }
        public int MessageTypeId { get; set; }
        public uint MessageStreamId { get; set; }
        public uint TimeStamp { get; set; }
        /// <summary>The timestamp delta of a fmt 1 or 2 header</summary>
        public uint TimeStampDelta { get; set; }
        public uint MessageLength { get; set; }
        /// <summary>Whether the header carried an extended timestamp, which its fmt 3 chunks then repeat</summary>
        public bool Extended { get; set; }
        public byte[] Payload { get; set; } = new byte[0];
        public RTMPChunkHeader MessageHeader { get; set; } = new RTMPChunkHeader();

        /// <summary>
        /// The message as one type 0 chunk followed by type 3 chunks, each carrying at most maxChunkSize payload bytes
        /// </summary>
        public byte[] GetBytes(int maxChunkSize)
        {
            // Timestamps of 0xFFFFFF or more do not fit in three bytes. The 3-byte field then
            // holds 0xFFFFFF, and the value goes into the extended field.
            bool extended = TimeStamp >= ExtendedTimestamp;
            var bytes = new List<byte>();
            bytes.AddRange(BasicHeader(RTMPChunkType0.TYPE_0_FULL));
            bytes.AddRange(BigEndian(extended ? ExtendedTimestamp : TimeStamp, 3));
            // The length field counts the whole message payload, not a single chunk.
            bytes.AddRange(BigEndian((uint)Payload.Length, 3));
            bytes.Add((byte)MessageTypeId);
            // The message stream id is little-endian on the wire. BitConverter writes host order,
            // which matches on little-endian hosts.
            bytes.AddRange(BitConverter.GetBytes(MessageStreamId));
            // The offset == 0 test lets an empty payload still emit its header once, and the break
            // below ends that pass. For example, 300 bytes with maxChunkSize 128 give chunks of
            // 128, 128 and 44 bytes, the last two behind type 3 headers.
            for (int offset = 0; offset < Payload.Length || offset == 0; offset += maxChunkSize)
            {
                if (offset > 0)
                    bytes.AddRange(BasicHeader(RTMPChunkType0.TYPE_3_CONTINUATION));
                if (extended)
                    bytes.AddRange(BigEndian(TimeStamp, 4));
                bytes.AddRange(new ArraySegment<byte>(Payload, offset, Math.Min(maxChunkSize, Payload.Length - offset)));
                if (Payload.Length == 0)
                    break;
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads one chunk header (basic header, the message header of its format and any extended timestamp),
        /// leaving offset at the payload. Fields a fmt 1-3 header leaves out are filled by the chunk stream.
        /// </summary>
        public static RTMPChunk FromBytes(byte[] data, ref int offset, int count)
        {
            if (count - offset < 1)
                throw new RTMPException("Chunk header expected past the end of the data");

            var chunk = new RTMPChunk();
            // The top two bits hold the fmt and the low six hold the chunk stream id. An id of 0
            // or 1 means the id continues in one or two more bytes.
            chunk.MessageHeader.Format = (RTMPChunkType0)(data[offset] >> 6);
            chunk.ChunkStream = (uint)(data[offset++] & 0x3F);
            if (count - offset < (chunk.ChunkStream == 0 ? 1 : chunk.ChunkStream == 1 ? 2 : 0))
                throw new RTMPException("Chunk header truncated");
            if (chunk.ChunkStream == 0)
                chunk.ChunkStream = 64u + data[offset++];
            else if (chunk.ChunkStream == 1)
            {
                // The two-byte form is little-endian plus 64, so bytes 0x10 0x01 give 64 + 16 +
                // 256 = 336.
                chunk.ChunkStream = 64u + data[offset] + 256u * data[offset + 1];
                offset += 2;
            }

            // The message header is 11, 7, 3 or 0 bytes long for fmt 0 to 3.
            int headerLength = new[] { 11, 7, 3, 0 }[(int)chunk.MessageHeader.Format];
            if (count - offset < headerLength)
                throw new RTMPException("Chunk header truncated");

            uint timestamp = 0;
            if (headerLength >= 3)
                timestamp = ReadBigEndian(data, offset, 3);
            if (headerLength >= 7)
            {
                chunk.MessageLength = ReadBigEndian(data, offset + 3, 3);
                chunk.MessageTypeId = data[offset + 6];
            }
            if (headerLength == 11)
                chunk.MessageStreamId = BitConverter.ToUInt32(data, offset + 7);
            offset += headerLength;

            // A fmt 3 header has no timestamp field, so this step never reads one for fmt 3. The
            // chunk stream decides whether ReadExtendedTimestamp is called.
            if (timestamp == ExtendedTimestamp)
                timestamp = chunk.ReadExtendedTimestamp(data, ref offset, count);
            // Only fmt 0 carries an absolute timestamp. Fmt 1 and 2 carry a delta that the chunk
            // stream adds to the previous timestamp.
            if (chunk.MessageHeader.Format == RTMPChunkType0.TYPE_0_FULL)
                chunk.TimeStamp = timestamp;
            else
                chunk.TimeStampDelta = timestamp;
            return chunk;
        }

        /// <summary>
        /// Reads the 4-byte extended timestamp that follows a header whose timestamp field is 0xFFFFFF, and that a fmt 3
        /// chunk repeats when its stream's last header had one
        /// </summary>
        public uint ReadExtendedTimestamp(byte[] data, ref int offset, int count)
        {
            if (count - offset < 4)
                throw new RTMPException("Chunk header truncated");
            uint timestamp = ReadBigEndian(data, offset, 4);
            offset += 4;
            Extended = true;
            return timestamp;
        }

        private byte[] BasicHeader(RTMPChunkType0 format)
        {
            // Ids below 64 use one byte, ids up to 319 use two bytes holding id - 64, and larger
            // ids use three bytes with id - 64 little-endian. For example, 400 gives 0x50 then
            // 0x01.
            if (ChunkStream < 64)
                return new[] { (byte)((int)format << 6 | (int)ChunkStream) };
            if (ChunkStream < 320)
                return new[] { (byte)((int)format << 6), (byte)(ChunkStream - 64) };
            return new[] { (byte)((int)format << 6 | 1), (byte)((ChunkStream - 64) & 0xFF), (byte)((ChunkStream - 64) >> 8) };
        }

        internal static byte[] BigEndian(uint value, int length)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
                bytes[i] = (byte)(value >> (8 * (length - 1 - i)));
            return bytes;
        }

        internal static uint ReadBigEndian(byte[] data, int offset, int length)
        {
            uint value = 0;
            for (int i = 0; i < length; i++)
                value = value << 8 | data[offset + i];
            return value;
        }
    }
}
