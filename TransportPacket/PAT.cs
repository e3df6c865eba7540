/*
 * Reads a program association table from a transport packet's payload and builds a map from
 * program number to the PID given with it. The constructor skips the pointer field, checks the
 * table ID, reads the 12-bit section length and walks the four-byte program entries. isPAT reports
 * whether that parse finished.
 */
using System;
using System.Collections.Generic;

namespace TransportPacket
{
    public class PAT
    {
        public const byte PAT_ID = 0x00;

        byte[] TSarray;
        int patOffset;
        public bool isPAT = false;

        byte tabelID;
        int section_length;




        /// <summary>
        /// Keyed by program number; when a number repeats, the first PID read is kept.
        /// </summary>
        private Dictionary<int, int> programm_map_PID = new Dictionary<int, int>();
        public Dictionary<int, int> Programm_map_PID
        {
            get
            {
                return programm_map_PID;
            }
        }

        /// <summary>
        /// The byte at offset is read as the pointer field, and the table starts that many bytes
        /// after the byte that follows it.
        /// </summary>
        public PAT(byte[] array, int offset)
        {
            TSarray = array;
            if (offset < 0 || offset >= TSarray.Length)
            {
                isPAT = false;
                return;
            }
            // With a pointer byte of 0 the table ID is read at offset + 1; a large pointer value
            // can move patOffset past the array, which auswerten rejects.
            patOffset = offset + 1 + TSarray[offset]; //PointerField skipped, then pointer_field bytes
            isPAT = auswerten();
        }

        private bool auswerten()
        {
            if (patOffset >= TSarray.Length)
            {
                return false;
            }
            tabelID = TSarray[patOffset];
            if (tabelID == PAT_ID)
            {
                try
                {

                    section_length = 0;
                    // Only the low four bits of the first length byte belong to section_length, so
                    // the bytes 0xB0 0x0D give 13.
                    section_length = ((TSarray[patOffset + 1] & 0x0F) << 8);
                    section_length |= TSarray[patOffset + 2];

                    // The programs start 5 bytes after section_length and end before the 4-byte CRC.
                    for (int i = patOffset + 3 + 5; i < (patOffset + 3 + section_length - 4); i += 4)
                    {
                        // With a section length of 13 the loop runs once, at patOffset + 8,
                        // because 13 = 5 header bytes + one 4-byte entry + 4 CRC bytes.
                        int program_number = TSarray[i] << 8;
                        program_number |= TSarray[i + 1];
                        if (program_number != 0x00)
                        {
                            // The PID takes the low five bits of the third entry byte and all of
                            // the fourth, 13 bits in all.
                            int PID = ((TSarray[i + 2] & 0x1F) << 8);
                            PID |= TSarray[i + 3];
                            if (!programm_map_PID.ContainsKey(program_number))
                            {
                                programm_map_PID.Add(program_number, PID);
                            }
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // Entries read before the array ran out stay in the map even though the parse
                    // reports failure.
                    return false;
                }
                return true;
            }
            return false;
        }
    }
}
