/*
 * Decodes a 10-byte big-endian PTPv2 timestamp into host-order fields, and combines them into
 * whole seconds and total nanoseconds.
 */
using System.Runtime.InteropServices;

namespace PelreMex;

/// <summary>
/// A PTPv2 timestamp: 48-bit seconds and 32-bit nanoseconds, big-endian on the wire
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct TV2TimeRepresentation
{
    public ushort SecondsHigh;
    public uint SecondsLow;
    public uint NanoSeconds;

    /// <summary>
    /// Joins 16 high and 32 low bits into 48-bit seconds, e.g. SecondsHigh 1 and SecondsLow 5 give
    /// 4294967301.
    /// </summary>
    public ulong Seconds => (ulong)SecondsHigh << 32 | SecondsLow;

    public ulong TotalNanoseconds => Seconds * 1_000_000_000UL + NanoSeconds;

    public static TV2TimeRepresentation Read(byte[] data, int offset)
    {
        return new TV2TimeRepresentation
        {
            SecondsHigh = (ushort)(data[offset] << 8 | data[offset + 1]),
            SecondsLow = (uint)(data[offset + 2] << 24 | data[offset + 3] << 16 | data[offset + 4] << 8 | data[offset + 5]),
            NanoSeconds = (uint)(data[offset + 6] << 24 | data[offset + 7] << 16 | data[offset + 8] << 8 | data[offset + 9])
        };
    }
}
