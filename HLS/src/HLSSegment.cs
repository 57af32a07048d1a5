/*
 * Holds one encoded HLS segment (its index, duration, ID3 tag, audio buffer and extra manifest
 * lines) together with the event arguments that report a segment being added or removed.
 */
using System;
using System.Collections.Generic;

namespace HLS
{
    public class HLSSegment
    {
        public int SegmentIndex { get; set; }

        public double SegmentLength { get; set; }

        public ID3v2Tag ID3Tag { get; set; }
        public byte[] AudioPayload { get; set; }
        public int PayloadSize { get; set; }
        public List<string> AdditionalManifestStrings = new List<string>();

        internal byte[] GetBytes()
        {
            // Returns a new array holding only the first PayloadSize bytes, so AudioPayload can be
            // larger than the data; a PayloadSize greater than the buffer length makes BlockCopy
            // throw an ArgumentException.
            byte[] bytes = new byte[this.PayloadSize];
            Buffer.BlockCopy(this.AudioPayload, 0, bytes, 0, this.PayloadSize);
            
            return bytes;
        }
    }

    public class SegmentChangedEventArgs : EventArgs
    {
        public ChangeType ChangeType { get; set; }
        public HLSSegment Segment { get; set; }
    }
}
