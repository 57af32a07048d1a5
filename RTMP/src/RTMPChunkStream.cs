using System.Collections.Generic;
using System.Threading;

namespace RTMP
{
    /// <summary>
    /// A chunk stream: outgoing, a queue of messages for the sender; incoming, the last header read on it
    /// </summary>
    class RTMPChunkStream
    {
        /// <summary>
        /// The queue is touched only under lock(this), because the sender and the producers run on
        /// different threads.
        /// </summary>
        private readonly Queue<RTMPChunk> queue = new Queue<RTMPChunk>();
        private readonly AutoResetEvent sendSignal;
        private RTMPChunk previous;
        private readonly List<byte> message = new List<byte>();
        private RTMPChunk messageChunk;

        public uint Id { get; }

        /// <summary>
        /// Outgoing form. The sender shares the signal and waits on it.
        /// </summary>
        public RTMPChunkStream(uint id, AutoResetEvent sendSignal)
        {
            Id = id;
            this.sendSignal = sendSignal;
        }

        /// <summary>
        /// Incoming form. The first chunk read becomes the header that later fmt 1-3 chunks are
        /// filled from.
        /// </summary>
        public RTMPChunkStream(RTMPChunk first)
        {
            Id = first.ChunkStream;
            previous = first;
        }

        public int Count
        {
            get { lock (this) return queue.Count; }
        }

        /// <summary>
        /// Queues a message on this chunk stream; signal wakes the sender
        /// </summary>
        public void Enqueue(RTMPChunk chunk, bool signal)
        {
            // The chunk takes this stream's id, replacing any id set before.
            chunk.ChunkStream = Id;
            lock (this)
                queue.Enqueue(chunk);
            // With signal false, the message waits in the queue until some later signal wakes the
            // sender.
            if (signal)
                sendSignal?.Set();
        }

        public RTMPChunk Dequeue()
        {
            lock (this)
                return queue.Count > 0 ? queue.Dequeue() : null;
        }

        public void Clear()
        {
            lock (this)
                queue.Clear();
        }

        /// <summary>
        /// Fills what a fmt 1-3 header leaves out from the previous chunk of this stream
        /// </summary>
        public void ProcessRx(RTMPChunk chunk)
        {
            switch (chunk.MessageHeader.Format)
            {
                // Fmt 1 carries the length and type but not the stream id. The timestamp is the
                // previous one plus the delta, so 1000 + 40 gives 1040, wrapping as uint.
                case RTMPChunkType0.TYPE_1_NO_STREAM_ID:
                    chunk.MessageStreamId = previous.MessageStreamId;
                    chunk.TimeStamp = previous.TimeStamp + chunk.TimeStampDelta;
                    break;
                case RTMPChunkType0.TYPE_2_TIMESTAMP_ONLY:
                    chunk.MessageStreamId = previous.MessageStreamId;
                    chunk.MessageLength = previous.MessageLength;
                    chunk.MessageTypeId = previous.MessageTypeId;
                    chunk.TimeStamp = previous.TimeStamp + chunk.TimeStampDelta;
                    break;
                // Fmt 3 reuses the previous delta, so after 1040 with delta 40 the timestamp is
                // 1080.
                case RTMPChunkType0.TYPE_3_CONTINUATION:
                    chunk.MessageStreamId = previous.MessageStreamId;
                    chunk.MessageLength = previous.MessageLength;
                    chunk.MessageTypeId = previous.MessageTypeId;
                    chunk.TimeStampDelta = previous.TimeStampDelta;
                    chunk.TimeStamp = previous.TimeStamp + previous.TimeStampDelta;
                    break;
            }
            // Every chunk, continuations included, becomes the base for the next chunk on this
            // stream.
            previous = chunk;
        }

        /// <summary>Whether the last header read on this stream had an extended timestamp</summary>
        public bool Extended => previous != null && previous.Extended;

        /// <summary>
        /// The payload bytes the chunk just read carries: the rest of its message, at most the peer's chunk size
        /// </summary>
        public int ChunkPayloadLength(int chunkSize)
        {
            // For example, with MessageLength 300, 256 bytes already collected and a chunk size of
            // 128, this gives 44.
            return (int)System.Math.Min(chunkSize, previous.MessageLength - message.Count);
        }

        /// <summary>
        /// Adds payload bytes to the message being read on this stream; returns the message once it is whole
        /// </summary>
        public RTMPChunk AddPayload(byte[] data, int offset, int count)
        {
            // The header of a message's first chunk is the one returned. Later chunks only add
            // payload bytes.
            if (message.Count == 0)
                messageChunk = previous;
            message.AddRange(new System.ArraySegment<byte>(data, offset, count));
            // The message length comes from that first chunk's header.
            if (message.Count < messageChunk.MessageLength)
                return null;
            messageChunk.Payload = message.ToArray();
            // Clearing the buffer lets the next chunk start a new message on this stream.
            message.Clear();
            return messageChunk;
        }
    }
}
