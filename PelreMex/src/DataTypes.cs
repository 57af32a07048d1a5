/*
 * Defines a byte-packed PTP clock-quality record and the PTP message type codes used to identify
 * message kinds.
 */
using System.Runtime.InteropServices;

namespace PelreMex;

/// <summary>
/// Pack = 1 keeps the fields unpadded, so the struct occupies exactly four bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct TClockQuality // 4B total
{
    public byte ClockClass;
    public byte ClockAccuracy;
    public ushort OffsetScaledLogVariance;
}

public enum EV2MessageType
{
    PTP_SYNC_MESSAGE = 0x0,
    PTP_DELAY_REQ_MESSAGE = 0x1,
    PTP_PATH_DELAY_REQ_MESSAGE = 0x2,
    PTP_PATH_DELAY_RESP_MESSAGE = 0x3,
    PTP_FOLLOWUP_MESSAGE = 0x8,
    PTP_DELAY_RESP_MESSAGE = 0x9,
    PTP_PATH_DELAY_FOLLOWUP_MESSAGE = 0xA,
    PTP_ANNOUNCE_MESSAGE = 0xB,
    PTP_SIGNALLING_MESSAGE = 0xC,
    PTP_MANAGEMENT_MESSAGE = 0xD
};
