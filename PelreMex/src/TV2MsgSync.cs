/*
 * Byte-packed struct that wraps a single origin timestamp field.
 */
using System.Runtime.InteropServices;

namespace PelreMex;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct TV2MsgSync
{
    public TV2TimeRepresentation OriginTimestamp;
}
