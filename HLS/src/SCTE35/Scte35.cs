/*
 * Builds the bytes of an SCTE-35 splice_info_section carrying a splice_insert command. The caller
 * sets properties on the objects. Encode then asks the SpliceCommand for its body, fills in the
 * two length fields, and writes the header, the command, an empty descriptor loop and a CRC-32
 * over everything before it. Each 33-bit 90 kHz value is written as one byte holding bit 32 among
 * reserved ones, followed by four big-endian bytes.
 */
using System;
using System.Collections.Generic;

namespace HLS.SCTE35
{
    /// <summary>
    /// An SCTE-35 cue message
    /// </summary>
    public class Scte35
    {
        public SpliceInfoSection SpliceInfoSection { get; set; } = new SpliceInfoSection();
    }

    /// <summary>
    /// The splice_info_section of SCTE-35 (unencrypted, without descriptors)
    /// </summary>
    public class SpliceInfoSection
    {
        public const byte TableId = 0xFC;

        public ushort SectionLength { get; set; }
        public ulong PTSAdjustment { get; set; }
        /// <summary>
        /// A 12-bit field; 0xFFF sets all of its bits.
        /// </summary>
        public ushort Tier { get; set; } = 0xFFF;
        public ushort SpliceCommandLength { get; set; }
        /// <summary>
        /// Must be set by the caller to match SpliceCommand. Encode does not derive it from the
        /// command.
        /// </summary>
        public byte SpliceCommandType { get; set; }
        public SpliceCommand SpliceCommand { get; set; }
        public uint Crc32 { get; set; }

        /// <summary>
        /// The section's bytes; section_length and splice_command_length are those of the command encoded, CRC_32 is last
        /// </summary>
        public byte[] Encode()
        {
            // With no command set, the section is written with a command length of 0.
            byte[] command = SpliceCommand?.ToByteArray() ?? new byte[0];
            SpliceCommandLength = (ushort)command.Length;
            // section_length counts the bytes after its own field: 11 header bytes, 2 for
            // descriptor_loop_length and 4 for CRC_32. An immediate program splice_insert of 10
            // bytes gives 27.
            SectionLength = (ushort)(17 + command.Length);

            // Tier is split across two bytes: Tier >> 4 holds its top 8 bits, and the (byte) cast
            // of Tier << 4 puts its low 4 bits above the top 4 bits of the 12-bit command length.
            var bytes = new List<byte>
            {
                TableId,
                (byte)(0x30 | (SectionLength >> 8)), // section_syntax_indicator 0, private_indicator 0, sap_type 3
                (byte)SectionLength,
                0, // protocol_version
                (byte)((PTSAdjustment >> 32) & 1), // encrypted_packet 0, encryption_algorithm 0
                (byte)(PTSAdjustment >> 24), (byte)(PTSAdjustment >> 16), (byte)(PTSAdjustment >> 8), (byte)PTSAdjustment,
                0xFF, // cw_index
                (byte)(Tier >> 4),
                (byte)((Tier << 4) | (SpliceCommandLength >> 8)),
                (byte)SpliceCommandLength,
                SpliceCommandType
            };
            bytes.AddRange(command);
            bytes.Add(0); // descriptor_loop_length
            bytes.Add(0);
            // The CRC covers table_id through descriptor_loop_length and is appended big-endian.
            Crc32 = CrcMpeg.CalculateChecksumComcast(bytes.ToArray());
            bytes.AddRange(new[] { (byte)(Crc32 >> 24), (byte)(Crc32 >> 16), (byte)(Crc32 >> 8), (byte)Crc32 });
            return bytes.ToArray();
        }

        public string EncodeToBase64()
        {
            return Convert.ToBase64String(Encode());
        }
    }

    public abstract class SpliceCommand
    {
        /// <summary>
        /// Returns only the command body. The type byte comes from
        /// SpliceInfoSection.SpliceCommandType.
        /// </summary>
        public abstract byte[] ToByteArray();
    }

    /// <summary>
    /// splice_insert(), for a program splice
    /// </summary>
    public class SpliceCommandInsert : SpliceCommand
    {
        public uint SpliceEventID { get; set; }
        public bool SpliceEventCancelIndicator { get; set; }
        public bool OutOfNetworkIndicator { get; set; }
        public bool ProgramSpliceFlag { get; set; }
        public bool DurationFlag { get; set; }
        public bool SpliceImmediateFlag { get; set; }
        public SpliceTime SpliceTime { get; set; }
        public BreakDuration BreakDuration { get; set; }
        public ushort UniqueProgramID { get; set; }
        public byte AvailNum { get; set; }
        public byte AvailsExpected { get; set; }

        /// <summary>
        /// When the event is cancelled, only the event id and the flag byte are written.
        /// </summary>
        public override byte[] ToByteArray()
        {
            var bytes = new List<byte>
            {
                (byte)(SpliceEventID >> 24), (byte)(SpliceEventID >> 16), (byte)(SpliceEventID >> 8), (byte)SpliceEventID,
                (byte)((SpliceEventCancelIndicator ? 0x80 : 0) | 0x7F)
            };
            if (!SpliceEventCancelIndicator)
            {
                bytes.Add((byte)((OutOfNetworkIndicator ? 0x80 : 0) | (ProgramSpliceFlag ? 0x40 : 0) | (DurationFlag ? 0x20 : 0) |
                    (SpliceImmediateFlag ? 0x10 : 0) | 0x0F));
                // A splice time is written only for a program splice that is not immediate. A null
                // SpliceTime is written as the single byte 0x7F (time not specified).
                if (ProgramSpliceFlag && !SpliceImmediateFlag)
                    bytes.AddRange((SpliceTime ?? new SpliceTime()).ToByteArray());
                // In component mode a component_count of 0 is written, so no components follow.
                if (!ProgramSpliceFlag)
                    bytes.Add(0); // component_count
                // DurationFlag requires BreakDuration to be set.
                if (DurationFlag)
                    bytes.AddRange(BreakDuration.ToByteArray());
                bytes.AddRange(new[] { (byte)(UniqueProgramID >> 8), (byte)UniqueProgramID, AvailNum, AvailsExpected });
            }
            return bytes.ToArray();
        }
    }

    /// <summary>
    /// splice_time(): a 33-bit 90 kHz PTS when time_specified_flag is set
    /// </summary>
    public class SpliceTime
    {
        public bool TimeSpecifiedFlag { get; set; }
        public ulong PTSTime { get; set; }

        public byte[] ToByteArray()
        {
            if (!TimeSpecifiedFlag)
                return new byte[] { 0x7F };
            // 0xFE sets time_specified_flag and six reserved bits, and bit 0 carries PTS bit 32.
            // For example, PTS 2^32 + 1 gives FF 00 00 00 01.
            return new[] { (byte)(0xFE | ((PTSTime >> 32) & 1)), (byte)(PTSTime >> 24), (byte)(PTSTime >> 16), (byte)(PTSTime >> 8), (byte)PTSTime };
        }
    }

    /// <summary>
    /// break_duration(): a 33-bit 90 kHz duration and whether the splice returns by itself
    /// </summary>
    public class BreakDuration
    {
        public ulong Duration { get; set; }
        public bool AutoReturn { get; set; }

        public BreakDuration(ulong duration90k, bool autoReturn)
        {
            Duration = duration90k;
            AutoReturn = autoReturn;
        }

        public byte[] ToByteArray()
        {
            // 0x7E is the six reserved bits between auto_return and duration bit 32.
            return new[] { (byte)((AutoReturn ? 0x80 : 0) | 0x7E | (int)((Duration >> 32) & 1)), (byte)(Duration >> 24), (byte)(Duration >> 16), (byte)(Duration >> 8), (byte)Duration };
        }
    }

    /// <summary>
    /// CRC-32/MPEG-2, the CRC_32 of SCTE-35 sections
    /// </summary>
    public static class CrcMpeg
    {
        /// <summary>
        /// An MSB-first CRC-32 with polynomial 0x04C11DB7 and initial value all ones.
        /// </summary>
        public static uint CalculateChecksumComcast(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= (uint)b << 24;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            // Returned with no final XOR or bit reflection.
            return crc;
        }
    }
}
