/*
 * Checks how TransportPacket parses a single 188-byte packet built by Pakete.Paket. The tests
 * cover header fields, rejected inputs, PES timestamps, PCR, continuity counter, the PAT, the PTS
 * helper methods and start-code search, including a search across two packets joined in a
 * DoubleTransportPacket. Paket copies its payload into a new array, so tests that change bytes of
 * the shared PesPtsDts header change only their own packet. Several tests construct the packet
 * again on the same array to check that setters write into that array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TransportPacket;
using Xunit;
using static Tests.Pakete;

namespace Tests
{
    public class TransportPacketTests
    {
        // A PES header with PTS 90000 (prefix 0011) and DTS 86400 (prefix 0001).
        static readonly byte[] PesPtsDts = { 0x00, 0x00, 0x01, 0xE0, 0x00, 0x00, 0x80, 0xC0, 0x0A,
            0x31, 0x00, 0x05, 0xBF, 0x21, 0x11, 0x00, 0x05, 0xA3, 0x01 };

        [Fact]
        public void ParsesTheHeader()
        {
            // Header bytes 01 FF give PID 0x1FF = 511. Byte 0x15 means adaptation field control 1
            // and continuity counter 5, so the payload starts at byte 4.
            byte[] a = Paket(0x1FF);
            a[3] = 0x15;
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(a);
            Assert.Equal(511, p.PID);
            Assert.Equal(5, p.ContinuityCounter);
            Assert.Equal(4, p.PayloadOffset);
            Assert.False(p.PCR_Flag);
            Assert.Contains("511(dec)", p.ToString());

            // Control 3 with adaptation length 7 puts the payload at 4 + 1 + 7 = 12. The flags
            // byte 0x18 sets the PCR bit 0x10 and the OPCR bit 0x08.
            a[3] = 0x35;
            a[4] = 7;
            a[5] = 0x18;
            p = new TransportPacket.TransportPacket(a);
            Assert.Equal(12, p.PayloadOffset);
            Assert.True(p.PCR_Flag);
            Assert.True(p.OPCR_Flag);

            // Control 2 means no payload; the test expects a counter of -1 and a payload offset of
            // 0.
            a[3] = 0x25;
            p = new TransportPacket.TransportPacket(a);
            Assert.Equal(-1, p.ContinuityCounter);
            Assert.Equal(0, p.PayloadOffset);
        }

        [Fact]
        public void RefusesWhatIsNoPacket()
        {
            // A null array and an array one byte short are refused before the header is read.
            Assert.Throws<NullReferenceException>(() => new TransportPacket.TransportPacket(null));
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransportPacket.TransportPacket(new byte[187]));
            byte[] a = Paket(0x100);
            // The sync byte must be 0x47, so 0x48 is refused.
            a[0] = 0x48;
            Assert.Throws<ArgumentException>(() => new TransportPacket.TransportPacket(a));
            a = Paket(0x100);
            // An adaptation length of 184 would end at 4 + 1 + 184 = 189, past the 188-byte
            // packet.
            a[3] = 0x30;
            a[4] = 184;
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransportPacket.TransportPacket(a));
        }

        [Fact]
        public void ReadsThePesHeader()
        {
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(Paket(0x100, PesPtsDts));
            Assert.True(p.HasPES);
            Assert.Equal(0xE0, p.Pes.StreamID);
            Assert.Equal(3, p.Pes.PTS_DTS_Flags);
            Assert.Equal(90000, p.Pes.getPTS());
            Assert.Equal(86400, p.Pes.getDTS());

            // A padding stream header has no flags byte, and the test expects getPTS to return 0
            // for it.
            p = new TransportPacket.TransportPacket(Paket(0x100, 0x00, 0x00, 0x01, StreamType.padding_stream, 0x00, 0x10));
            Assert.True(p.HasPES);
            Assert.Equal(0, p.Pes.getPTS());
        }

        [Fact]
        public void AWrongMarkerOrPrefixIsNoPes()
        {
            byte[] a = Paket(0x100, PesPtsDts);
            // The marker bits become 01 instead of 10.
            a[4 + 6] = 0x40;
            Assert.False(new TransportPacket.TransportPacket(a).HasPES);
            a = Paket(0x100, PesPtsDts);
            // The flags say PTS and DTS, but the PTS prefix becomes 0010 instead of 0011.
            a[4 + 9] = 0x21;
            Assert.False(new TransportPacket.TransportPacket(a).HasPES);
            a = Paket(0x100, PesPtsDts);
            // The DTS prefix becomes 0011 instead of 0001.
            a[4 + 14] = 0x31;
            Assert.False(new TransportPacket.TransportPacket(a).HasPES);
            a = Paket(0x100, PesPtsDts);
            // The flags now say PTS only, while the PTS prefix is still 0011 instead of 0010.
            a[4 + 7] = 0x80;
            Assert.False(new TransportPacket.TransportPacket(a).HasPES);
        }

        [Fact]
        public void RewritesTimestampsInPlace()
        {
            byte[] a = Paket(0x100, PesPtsDts);
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(a);
            p.Pes.setPTS(123456);
            p.Pes.setDTS(120000);
            // The setters keep the prefixes that match the flags: 0011 before the PTS and 0001
            // before the DTS.
            Assert.Equal(0x30, a[4 + 9] & 0xF0);
            Assert.Equal(0x10, a[4 + 14] & 0xF0);
            p = new TransportPacket.TransportPacket(a);
            Assert.Equal(123456, p.Pes.getPTS());
            Assert.Equal(120000, p.Pes.getDTS());

            // PTS only: the PTS gets prefix 0010 and no DTS is written.
            a = Paket(0x100, PesPtsDts);
            // Flags 10 together with prefix 0010 make a valid PTS-only header.
            a[4 + 7] = 0x80;
            a[4 + 9] = 0x21;
            p = new TransportPacket.TransportPacket(a);
            p.Pes.setPTS(123456);
            p.Pes.setDTS(120000);
            Assert.Equal(0x20, a[4 + 9] & 0xF0);
            Assert.Equal(123456, new TransportPacket.TransportPacket(a).Pes.getPTS());
            // setDTS writes nothing when no DTS is flagged, so the old DTS byte is left as it was.
            Assert.Equal(PesPtsDts[14], a[4 + 14]);

            // No timestamps: nothing is written.
            a[4 + 7] = 0x00;
            byte[] before = (byte[])a.Clone();
            p = new TransportPacket.TransportPacket(a);
            p.Pes.setPTS(5);
            p.Pes.setDTS(5);
            Assert.Equal(before, a);
        }

        [Fact]
        public void ReadsAndRewritesThePcr()
        {
            byte[] a = Paket(0x100);
            a[3] = 0x30;
            a[4] = 7;
            a[5] = 0x10;
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(a);
            // The PCR takes six bytes, a[6] through a[11], after the length byte and the flags
            // byte.
            p.setPCR(123456789);
            Assert.Equal(123456789, p.getPCR());
            Assert.Equal(0, a[11]);

            // Adaptation field only, as on a packet that carries just the PCR.
            a[3] = 0x20;
            // With control 2, the adaptation field fills the packet: 4 + 1 + 183 = 188.
            a[4] = 183;
            p = new TransportPacket.TransportPacket(a);
            p.setPCR(987654321);
            Assert.Equal(987654321, new TransportPacket.TransportPacket(a).getPCR());

            // Clearing the PCR flag makes setPCR write nothing and getPCR return 0.
            a[5] = 0x00;
            byte[] before = (byte[])a.Clone();
            p = new TransportPacket.TransportPacket(a);
            p.setPCR(5);
            Assert.Equal(0, p.getPCR());
            Assert.Equal(before, a);
        }

        [Fact]
        public void RewritesTheContinuityCounter()
        {
            byte[] a = Paket(0x100);
            // 0xD7 holds the top bits 11, control 01 and counter 7. Writing 0x1B keeps the upper
            // nibble and stores only the low four bits, B, which gives 0xDB.
            a[3] = 0xD7;
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(a);
            p.setContinuityCounter(0x1B);
            Assert.Equal(0xDB, a[3]);
            Assert.Equal(11, new TransportPacket.TransportPacket(a).ContinuityCounter);

            // With control 2 the counter is left unchanged, which matches the -1 read for such
            // packets.
            a[3] = 0x27;
            new TransportPacket.TransportPacket(a).setContinuityCounter(3);
            Assert.Equal(0x27, a[3]);
        }

        [Fact]
        public void ReadsThePat()
        {
            // As ffmpeg writes it: pointer field 0, program 1 on PMT PID 0x1000.
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(Paket(0,
                0x00, 0x00, 0xB0, 0x0D, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xF0, 0x00, 0x2A, 0xB1, 0x04, 0xB2));
            // The entry 00 01 F0 00 maps program 1 to the low 13 bits of 0xF000, which is 0x1000 =
            // 4096.
            Assert.True(p.HasPAT);
            Assert.Equal(new Dictionary<int, int> { { 1, 4096 } }, p.Pat.Programm_map_PID);

            // Programs 0 (network PID, left out), 5 and 9, behind a pointer field of 0 and of 3.
            byte[] table = { 0x00, 0xB0, 0x15, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x00, 0xE0, 0x10,
                0x00, 0x05, 0xE1, 0x00, 0x00, 0x09, 0xE2, 0x34, 0x00, 0x00, 0x00, 0x00 };
            // Section length 0x15 = 21 counts 5 header bytes, three 4-byte entries and 4 trailing
            // bytes. E1 00 gives PID 256 and E2 34 gives 564. Program 0 is not put in the map.
            Dictionary<int, int> expected = new Dictionary<int, int> { { 5, 256 }, { 9, 564 } };
            p = new TransportPacket.TransportPacket(Paket(0, new byte[] { 0x00 }.Concat(table).ToArray()));
            Assert.Equal(expected, p.Pat.Programm_map_PID);
            // A pointer field of 3 skips the three 0xFF bytes before the table.
            p = new TransportPacket.TransportPacket(Paket(0, new byte[] { 0x03, 0xFF, 0xFF, 0xFF }.Concat(table).ToArray()));
            Assert.True(p.HasPAT);
            Assert.Equal(expected, p.Pat.Programm_map_PID);

            // The same bytes on a PID other than 0 are not read as a PAT.
            p = new TransportPacket.TransportPacket(Paket(0x100, new byte[] { 0x00 }.Concat(table).ToArray()));
            Assert.False(p.HasPAT);
            Assert.Null(p.Pat);
        }

        [Fact]
        public void WritesAndReadsTimestampFields()
        {
            byte[] b = new byte[5];
            PTS.setPES_PTSField(b, 0, 90000);
            // The helper writes the prefix 0010 and the marker bits, so 90000 becomes 21 00 05 BF
            // 21.
            Assert.Equal(new byte[] { 0x21, 0x00, 0x05, 0xBF, 0x21 }, b);

            PTS.setPES_PTSField(b, 0, 0x1ABCDEF01);
            Assert.Equal(0x1ABCDEF01, PTS.getPTSfromBytes(b, 0, false));
            // 0x1ABCDEF01 uses all 33 bits. With true, the top bit is dropped, which leaves
            // 0xABCDEF01; the PCR helpers behave the same way.
            Assert.Equal(0xABCDEF01, PTS.getPTSfromBytes(b, 0, true));
            PTS.setPCR(b, 0, 0x1ABCDEF01);
            Assert.Equal(0x1ABCDEF01, PTS.getPCR(b, 0, false));
            Assert.Equal(0xABCDEF01, PTS.getPCR(b, 0, true));
        }

        [Fact]
        public void FindsAnIdrStartCode()
        {
            byte[] a = Paket(0x100, 0x00, 0x00, 0x00, 0x01, 0x09, 0xF0, 0x00, 0x00, 0x00, 0x01, 0x67);
            TransportPacket.TransportPacket p = new TransportPacket.TransportPacket(a);
            Assert.True(p.IsIDR);
            // Clone shares the packet's byte array instead of copying it.
            Assert.Same(a, p.Clone().TsPacketArray);
            // The bytes that follow the start code count: 0x67 and 0x27, whose low five bits are
            // both 7, mark an IDR, and 0x09 does not.
            Assert.False(new TransportPacket.TransportPacket(Paket(0x100, 0x00, 0x00, 0x00, 0x01, 0x09)).IsIDR);

            // 00 00 00 | 01 27 split across two packets.
            byte[] first = Paket(0x100);
            first[185] = first[186] = first[187] = 0x00;
            TransportPacket.TransportPacket p1 = new TransportPacket.TransportPacket(first);
            TransportPacket.TransportPacket p2 = new TransportPacket.TransportPacket(Paket(0x100, 0x01, 0x27));
            Assert.False(p1.IsIDR || p2.IsIDR);
            DoubleTransportPacket d = new DoubleTransportPacket(p1, p2);
            // The joined array holds both payloads, 2 × (188 − 4) = 368 bytes, so a start code
            // split across the packet boundary becomes visible.
            Assert.Equal(368, d.TSArray.Length);
            Assert.True(d.IsIDR);

            // A start code in the last five bytes of the array.
            a = Paket(0x100);
            // A start code in the last five bytes of the packet is still found.
            new byte[] { 0x00, 0x00, 0x00, 0x01, 0x27 }.CopyTo(a, 183);
            Assert.True(new TransportPacket.TransportPacket(a).IsIDR);
            a = Paket(0x100);
            new byte[] { 0x00, 0x00, 0x00, 0x01, 0x67 }.CopyTo(a, 183);
            // A code at the end of the second packet is found in the joined array as well.
            Assert.True(new DoubleTransportPacket(p2, new TransportPacket.TransportPacket(a)).IsIDR);
        }
    }
}
