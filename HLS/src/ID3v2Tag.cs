using System;
using System.Collections.Generic;

namespace HLS
{
    /// <summary>
    /// The ID3 tag of an HLS packed audio segment
    /// </summary>
    public class ID3v2Tag
    {
        public List<HLSPRIVID3Frame> Frames { get; } = new List<HLSPRIVID3Frame>();
    }

    /// <summary>
    /// The PRIV frame giving the MPEG-2 transport stream timestamp of a segment's first sample
    /// </summary>
    public class HLSPRIVID3Frame
    {
        /// <summary>The largest 33-bit 90 kHz MPEG timestamp</summary>
        public static readonly TimeSpan MaxTimestamp = TimeSpan.FromSeconds(((1L << 33) - 1) / 90000.0);

        /// <summary>
        /// A 33-bit 90 kHz clock tops out at MaxTimestamp: 8589934591 / 90000 ≈ 95443.7 s, about
        /// 26.5 hours.
        /// </summary>
        public TimeSpan TimeStamp { get; set; }
    }
}
