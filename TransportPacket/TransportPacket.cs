/*
 * Parses one 188-byte transport stream packet, decoding its header and adaptation field flags, and
 * hands the payload to a PES parser and, for PID 0, to the PAT parser. The packet keeps the
 * caller's array, and the setters for PCR, continuity counter, PTS and DTS write straight into
 * those bytes. PES reads stream ID, PTS/DTS flags and timestamps from a payload that starts with a
 * start code. DoubleTransportPacket joins the payloads of two packets so a byte pattern split
 * across them can be found.
 */
using System;

namespace TransportPacket
{
    /// <summary>
    /// TS Packet nach 13818-1 2007 Specification
    /// </summary>
    public class TransportPacket
    {
        public const int TSPacketLenght = 188;
        public const byte SyncByte = 0x47;
        /// <summary>
        /// The continuity counter has four bits, so its largest value is 15.
        /// </summary>
        public const byte ContinuityCounterMaxValue = 16 - 1;

        /// <summary>
        /// Stored by reference, so every setter below edits the caller's buffer.
        /// </summary>
        private byte[] TSPacketArray;
        private bool transportErrorIndicator = false;
        private bool payloadUnitStartIndicator = false;
        private bool transportPriority = false;
        private byte[] pid = new byte[2];
        private byte transportScramblingControl = 0;
        private byte adaptationFieldControl = 0;
        private short continuityCounter = 0;
        /// <summary>
        /// Stays 0 when adaptation field control is 0 or 2, which also stops PES and PAT parsing.
        /// </summary>
        private int payloadOffset = 0;
        private byte adaptionFieldLenght = 0;

        private bool pcr_flag = false;
        private bool opcr_flag = false;
        /// <summary>
        /// These flags are set only by parsing and stay false when no payload offset inside the
        /// packet was found.
        /// </summary>
        private bool hasPAT = false;
        private bool hasPES = false;
        private bool isIDR = false;
        private long lPID = 0;

        private PES pes;
        private PAT pat;

        public byte[] TsPacketArray
        {
            get
            {
                return TSPacketArray;
            }
        }
        public int PayloadOffset
        {
            get
            {
                return payloadOffset;
            }
        }
        public bool PCR_Flag
        {
            get
            {
                return pcr_flag;
            }
        }
        public bool OPCR_Flag
        {
            get
            {
                return opcr_flag;
            }
        }
        public bool HasPAT
        {
            get
            {
                return hasPAT;
            }
        }
        public bool HasPES
        {
            get
            {
                return hasPES;
            }
        }
        public bool IsIDR
        {
            get
            {
                return isIDR;
            }
        }
        /// <summary>
        /// Returns -1 when adaptation field control is 0 or 2; only packets that carry a payload
        /// report their counter.
        /// </summary>
        public short ContinuityCounter
        {
            get
            {
                if (adaptationFieldControl == AdaptationField.Adaptation_field_payload || adaptationFieldControl == AdaptationField.payload_only)
                {
                    return continuityCounter;
                }
                else
                {
                    return -1;
                }
            }
        }
        public long PID
        {
            get
            {
                return lPID;
            }
        }
        public PES Pes
        {
            get
            {
                return pes;
            }
        }
        public PAT Pat
        {
            get
            {
                return pat;
            }
        }
        public TransportPacket(byte[] TSarray)
        {
            // The checks run before the array is stored, so a rejected array never yields an
            // object.
            if (TSarray == null)
                throw new NullReferenceException("TSarray == NULL");

            if (TSarray.Length != TSPacketLenght)
                throw new ArgumentOutOfRangeException("TSarray != TSPacketLenght(" + TSPacketLenght + ")");

            if (TSarray[0] != SyncByte)
                throw new ArgumentException("TSarry[0] != SyncByte (" + SyncByte + ")");

            TSPacketArray = TSarray;
            TSPacketAuswerten();

        }

        /// <summary>
        /// Werte aus TS Packet lesen
        /// </summary>
        private void TSPacketAuswerten()
        {
            #region TS-Header verarbeiten

            transportErrorIndicator = Convert.ToBoolean(TSPacketArray[0x01] >> 7);
            // The cast to byte drops bits shifted past bit 7, so after >> 7 only the wanted flag
            // remains: bit 6 here, bit 5 in the next line.
            payloadUnitStartIndicator = Convert.ToBoolean((byte)(TSPacketArray[0x01] << 1) >> 7);
            transportPriority = Convert.ToBoolean((byte)(TSPacketArray[0x01] << 2) >> 7);

            // Example: bytes 1 and 2 of 0x41 0x00 give PID 0x100 = 256 with payload unit start
            // set.
            pid[0] = (byte)(TSPacketArray[0x01] & 0x1F);
            pid[1] = TSPacketArray[0x02];
            lPID = (pid[0] << 8) | pid[1];

            // Byte 3 splits into scrambling control (bits 7..6), adaptation field control (bits
            // 5..4) and continuity counter (bits 3..0); 0x35 gives 0, 3 and 5.
            transportScramblingControl = (byte)(TSPacketArray[0x03] >> 6);
            adaptationFieldControl = (byte)((byte)(TSPacketArray[0x03] << 2) >> 6);

            continuityCounter = (byte)(TSPacketArray[0x03] & 0x0F);

            // The search covers all 188 bytes, header included, so a match may start anywhere in
            // the packet.
            if (isInArray(TSPacketArray, new byte[] { 0x00, 0x00, 0x00, 0x01, 0x67 }) || isInArray(TSPacketArray, new byte[] { 0x00, 0x00, 0x00, 0x01, 0x27 }))
            {
                isIDR = true;
            }
            else
            {
                isIDR = false;
            }


            if (adaptationFieldControl == AdaptationField.payload_only)
            {
                // 184 is the payload size without an adaptation field, so the payload starts at
                // offset 4, right after the header.
                payloadOffset = TransportPacket.TSPacketLenght - 184;
            }
            // With adaptation field and payload, the payload starts after the header, the length
            // byte and the field itself. For example, a length of 7 gives 4 + 7 + 1 = 12. A length
            // of 183 gives 188, so no payload is parsed. Control 2 (adaptation field only) reads the
            // flags too, but keeps payloadOffset at 0.
            if (adaptationFieldControl == AdaptationField.Adaptation_field_payload || adaptationFieldControl == AdaptationField.Adaptation_field_only)
            {
                adaptionFieldLenght = TSPacketArray[0x04];
                if (adaptationFieldControl == AdaptationField.Adaptation_field_payload)
                {
                    // A length above 183 would put the payload start past the packet end; it is
                    // rejected with an exception, not a flag.
                    if (adaptionFieldLenght > TransportPacket.TSPacketLenght - 5)
                        throw new ArgumentOutOfRangeException("adaptionFieldLenght > " + (TransportPacket.TSPacketLenght - 5));
                    payloadOffset = TransportPacket.TSPacketLenght - 184 + adaptionFieldLenght + 1;
                }


                // Byte 5 is the adaptation field's flag byte and is read only when the field has
                // at least one byte: bit 4 is the PCR flag, bit 3 the OPCR flag.
                if (adaptionFieldLenght > 0)
                {
                    if (0x10 == (TSPacketArray[0x05] & 0x10))
                    {
                        pcr_flag = true;
                    }
                    if (0x08 == (TSPacketArray[0x05] & 0x08))
                    {
                        opcr_flag = true;
                    }
                }
            }

            #endregion

            // Both parsers get the same offset: the PES parser looks for a start code there, and
            // for PID 0 the PAT parser reads that first payload byte as the pointer field. An
            // offset of 188 skips both.
            if (payloadOffset != 0 && payloadOffset < TransportPacket.TSPacketLenght)
            {
                pes = new PES(TSPacketArray, payloadOffset);
                if ((null != pes) && pes.IsPES)
                {
                    hasPES = true;
                }
                if (lPID == 0)
                {
                    pat = new PAT(TSPacketArray, payloadOffset);
                    if (null != pat && pat.isPAT)
                    {
                        hasPAT = true;
                    }

                }
            }
        }
        public void setPCR(long pcrBase)
        {
            if (PCR_Flag)
            {
                // Offset 6 is the first PCR byte, after 4 header bytes, the length byte and the
                // flag byte. Nothing is written when the PCR flag is clear.
                PTS.setPCR(TSPacketArray, 6, pcrBase);
                // Clearing byte 11 sets the low eight bits of the PCR extension to zero.
                TSPacketArray[11] = 0;
            }
        }
        /// <summary>
        /// Returns 0 when there is no PCR; otherwise the 33-bit base trimmed to 32 bits.
        /// </summary>
        public long getPCR()
        {
            if (PCR_Flag)
            {
                return PTS.getPCR(TsPacketArray, 6, true);
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Packets with control 0 or 2 are left unchanged. Only the low nibble of byte 3 is
        /// replaced, keeping scrambling and adaptation control, so 17 writes 1 into the packet.
        /// </summary>
        public void setContinuityCounter(byte newValue)
        {
            if (adaptationFieldControl == AdaptationField.payload_only || adaptationFieldControl == AdaptationField.Adaptation_field_payload)
            {
                continuityCounter = newValue;
                TSPacketArray[0x03] = (byte)(TSPacketArray[0x03] & 0xf0);
                TSPacketArray[0x03] = (byte)(TSPacketArray[0x03] | (0x0F & newValue));
            }
        }

        public override string ToString()
        {
            string hlp;
            hlp = "TS-Packet" + "\n" +
                "TransportErrorIndicator    = " + transportErrorIndicator + "\n" +
                "payloadUnitStartIndicator  = " + payloadUnitStartIndicator + "\n" +
                "transportPriority          = " + transportPriority + "\n" +
                "PID                        = " + pid[0].ToString() + "-" + pid[1] + "  " + PID + "(dec)" + "\n" +
                "transportScramblingControl = " + transportScramblingControl + "\n" +
                "adaptationFieldControl     = " + adaptationFieldControl + "\n" +
                "continuityCounter          = " + continuityCounter;

            // The first payload byte is shown only when a payload offset inside the packet was
            // found.
            if (payloadOffset > 0 && payloadOffset < TSPacketArray.Length)
            {
                hlp = hlp + "\n" + "1. Payload Byte @" + payloadOffset + " = " + TSPacketArray[payloadOffset];
            }


            return hlp;
        }

        /// <summary>
        /// The new object is built on the same array, so both share bytes: a setter called on one
        /// is seen by the other.
        /// </summary>
        public TransportPacket Clone()
        {
            return new TransportPacket(TsPacketArray);
        }
        /// <summary>
        /// Tries every start position; a value longer than the array gives false.
        /// </summary>
        private static bool isInArray(byte[] array, byte[] value)
        {
            for (int i = 0; i <= (array.Length - value.Length); i++)
            {
                bool isOK = true;
                for (int j = 0; j < value.Length; j++)
                {
                    if (array[i + j] != value[j])
                        isOK = false;
                }
                if (isOK == true)
                    return true;
            }

            return false;
        }
    }
    /// <summary>
    /// The four values of the two-bit adaptation field control in header byte 3.
    /// </summary>
    internal struct AdaptationField
    {
        public const int Reserved = 0;
        public const int payload_only = 1;
        public const int Adaptation_field_only = 2;
        public const int Adaptation_field_payload = 3;
    }
    /// <summary>
    /// Packetized Elementary Stream
    /// </summary>
    public class PES
    {
        /// <summary>
        /// Set when the start code is found; the header checks in pesHeaderVerarbeiten can clear it
        /// again.
        /// </summary>
        private bool isPES = false;
        private byte[] TSarray;
        private int pesOffset;

        byte[] PacketStartCode = new byte[] { 0x00, 0x00, 0x01 };
        private byte streamID;
        private int packetLenght = 0;
        private short PTS_DTS_flags = 0;
        public bool IsPES
        {
            get
            {
                return isPES;
            }
        }
        public byte StreamID
        {
            get
            {
                return streamID;
            }
        }
        public short PTS_DTS_Flags
        {
            get
            {
                return PTS_DTS_flags;
            }
        }

        //2 - 3 Byte: Packet_start_code_prefix: 0x00 0x00 0x01
        public PES(byte[] feld, int offset)
        {
            // The start code must sit at offset; any read past the array end during parsing is
            // caught and marks the payload as not PES.
            if (feld.Length < offset)
                throw new ArgumentException("PES() Array(" + feld.Length + ") < offset(" + offset + ")");

            try
            {
                TSarray = feld;
                pesOffset = offset;
                if ((TSarray[offset] == PacketStartCode[0])
                    && (TSarray[offset + 1] == PacketStartCode[1])
                    && (TSarray[offset + 2] == PacketStartCode[2]))
                {
                    isPES = true;
                    pesHeaderVerarbeiten();
                }
                else
                {
                    isPES = false;
                    return;
                }
            }
            catch (IndexOutOfRangeException)
            {
                isPES = false;
                return;
            }


        }

        private void pesHeaderVerarbeiten()
        {
            // The stream ID follows the three start-code bytes.
            streamID = TSarray[pesOffset + 3];

            // These stream IDs have no optional header, so parsing stops with isPES still true and
            // PTS_DTS_flags at 0, which makes the timestamp getters return 0 and the setters do
            // nothing.
            if ((streamID == StreamType.program_stream_map)
                || (streamID == StreamType.private_stream_2)
                || (streamID == StreamType.padding_stream)
                || (streamID == StreamType.ECM_stream)
                || (streamID == StreamType.EMM_stream)
                || (streamID == StreamType.program_stream_directory)
                || (streamID == StreamType.DSMCC_stream)
                || (streamID == StreamType.ITU_T_Rec_H_222_1_type_E))
            {
                return;
            }
            else
            {
                // Byte 6 must begin with the bits 10; otherwise the payload is not taken as PES.
                if ((TSarray[pesOffset + 6] & 0xC0) != 0x80)
                {
                    isPES = false;
                    return;
                }
                // The flags are the top two bits of byte 7; byte 8 is the header data length, so
                // the PTS starts at byte 9 and a DTS at byte 14.
                PTS_DTS_flags = (short)((TSarray[pesOffset + 7] & 0xC0) >> 6);
                if ((PTS_DTS_flags == PTS_DTS_flag.PTS) || (PTS_DTS_flags == PTS_DTS_flag.PTS_and_DTS))
                {
                    long PTSlocal = PTS.getPTSfromBytes(TSarray, pesOffset + 9, true);
                    if (PTS_DTS_flags == PTS_DTS_flag.PTS_and_DTS)
                    {
                        // Each timestamp starts with a prefix nibble: 0x3 for a PTS followed by a
                        // DTS, 0x1 for that DTS, 0x2 for a lone PTS; a wrong prefix clears isPES.
                        if (((TSarray[pesOffset + 9] & 0xF0) == 0x30) && ((TSarray[pesOffset + 14] & 0xF0) == 0x10))
                        {
                            long DTSlocal = PTS.getPTSfromBytes(TSarray, pesOffset + 14, true);
                        }
                        else
                        {
                            isPES = false;
                            return;
                        }
                    }
                    else
                    {
                        if ((TSarray[pesOffset + 9] & 0xF0) != 0x20)
                        {
                            isPES = false;
                            return;
                        }
                    }

                    //convert PTS to Bytes again
                    byte[] test = new byte[5];
                    PTS.setPES_PTSField(test, 0, PTSlocal);
                }
            }
        }
        /// <summary>
        /// Returns 0 for non-PES payloads and flag values 0 and 1; otherwise decodes the five bytes
        /// at header byte 9, trimmed to 32 bits.
        /// </summary>
        public long getPTS()
        {
            if (!isPES)
            {
                return 0;
            }
            if (PTS_DTS_flags == PTS_DTS_flag.no_PTS_or_DTS || PTS_DTS_flags == PTS_DTS_flag.PTS_DTS_flag_forbidden)
            {
                return 0;
            }
            return PTS.getPTSfromBytes(TSarray, pesOffset + 9, true);
        }
        public void setPTS(long pts)
        {
            if (!isPES)
            {
                return;
            }
            if (PTS_DTS_flags == PTS_DTS_flag.no_PTS_or_DTS || PTS_DTS_flags == PTS_DTS_flag.PTS_DTS_flag_forbidden)
            {
                return;
            }
            // setPES_PTSField writes prefix 0x2; the lines below keep the low nibble and put in
            // 0x2 for a lone PTS or 0x3 when a DTS follows.
            PTS.setPES_PTSField(TSarray, pesOffset + 9, pts);
            if (PTS_DTS_flags == PTS_DTS_flag.PTS)
            {
                TSarray[pesOffset + 9] = (byte)(TSarray[pesOffset + 9] & 0x0f);
                TSarray[pesOffset + 9] = (byte)(TSarray[pesOffset + 9] | 0x20);
            }
            else
            {
                TSarray[pesOffset + 9] = (byte)(TSarray[pesOffset + 9] & 0x0f);
                TSarray[pesOffset + 9] = (byte)(TSarray[pesOffset + 9] | 0x30);
            }
        }

        /// <summary>
        /// Only flag value 3 carries a DTS; every other case returns 0.
        /// </summary>
        public long getDTS()
        {
            if (!isPES)
            {
                return 0;
            }
            if (PTS_DTS_flags == PTS_DTS_flag.PTS || PTS_DTS_flags == PTS_DTS_flag.no_PTS_or_DTS || PTS_DTS_flags == PTS_DTS_flag.PTS_DTS_flag_forbidden)
            {
                return 0;
            }
            return PTS.getPTSfromBytes(TSarray, pesOffset + 14, true);
        }
        public void setDTS(long dts)
        {
            if (!isPES)
            {
                return;
            }
            if (PTS_DTS_flags == PTS_DTS_flag.PTS || PTS_DTS_flags == PTS_DTS_flag.no_PTS_or_DTS || PTS_DTS_flags == PTS_DTS_flag.PTS_DTS_flag_forbidden)
            {
                return;
            }
            PTS.setPES_PTSField(TSarray, pesOffset + 14, dts);
            // The DTS prefix nibble is 0x1, so the 0x2 written by setPES_PTSField is replaced.
            TSarray[pesOffset + 14] = (byte)(TSarray[pesOffset + 14] & 0x0f);
            TSarray[pesOffset + 14] = (byte)(TSarray[pesOffset + 14] | 0x10);
        }

    }

    /// <summary>
    /// Values of the two-bit PTS_DTS_flags field in PES header byte 7.
    /// </summary>
    internal struct PTS_DTS_flag
    {
        public const int no_PTS_or_DTS = 0;
        public const int PTS_DTS_flag_forbidden = 1;
        public const int PTS = 2;
        public const int PTS_and_DTS = 3;
    }
    /// <summary>
    /// StreamIDs
    /// </summary>
    public struct StreamType
    {
        /// <summary>
        /// Stream IDs compared in pesHeaderVerarbeiten; private_stream_1 is not among them, so it
        /// goes through optional header parsing.
        /// </summary>
        public const byte program_stream_map = 0xBC;
        public const byte private_stream_1 = 0xBD;
        public const byte padding_stream = 0xBE;
        public const byte private_stream_2 = 0xBF;
        public const byte ECM_stream = 0xF0;
        public const byte EMM_stream = 0xF1;
        public const byte DSMCC_stream = 0xF2;
        public const byte ITU_T_Rec_H_222_1_type_E = 0xF8;
        public const byte program_stream_directory = 0xFF;
    }
    /// <summary>
    /// Doubles up two transport packets to be able to extract broken PES packets
    /// </summary>
    public class DoubleTransportPacket
    {
        private byte[] tsDataArray;
        private bool isIDR = false;
        public bool IsIDR
        {
            get
            {
                return isIDR;
            }
        }
        public byte[] TSArray
        {
            get
            {
                return tsDataArray;
            }
        }
        public DoubleTransportPacket(TransportPacket packet1, TransportPacket packet2)
        {
            // Each packet adds the bytes from its payload offset to the end. Two payload-only
            // packets give 184 + 184 = 368 bytes; a packet whose payload offset is 0 adds all 188
            // bytes, header included.
            tsDataArray = new byte[(TransportPacket.TSPacketLenght - packet1.PayloadOffset) + (TransportPacket.TSPacketLenght - packet2.PayloadOffset)];
            int offset = 0;
            for (int i = packet1.PayloadOffset; i < TransportPacket.TSPacketLenght; i++)
            {
                tsDataArray[offset] = packet1.TsPacketArray[i];
                offset++;
            }
            for (int i = packet2.PayloadOffset; i < TransportPacket.TSPacketLenght; i++)
            {
                tsDataArray[offset] = packet2.TsPacketArray[i];
                offset++;
            }
            // Same patterns as in TransportPacket, searched across the joined payloads, so a match
            // split over the packet boundary is also found.
            if (isInArray(TSArray, new byte[] { 0x00, 0x00, 0x00, 0x01, 0x67 }) || isInArray(TSArray, new byte[] { 0x00, 0x00, 0x00, 0x01, 0x27 }))
            {
                isIDR = true;
            }
            else
            {
                isIDR = false;
            }
        }
        private static bool isInArray(byte[] array, byte[] value)
        {
            for (int i = 0; i <= (array.Length - value.Length); i++)
            {
                bool isOK = true;
                for (int j = 0; j < value.Length; j++)
                {
                    if (array[i + j] != value[j])
                        isOK = false;
                }
                if (isOK == true)
                    return true;
            }

            return false;
        }
    }
}
