using System;
using System.Collections.Generic;
using System.IO;
using TransportPacket;
using Xunit;
using static Tests.Pakete;

namespace Tests
{
    /// <summary>
    /// Reads a stream file of 301 packets behind 3 leading bytes: a PAT, then 100 frames of a video
    /// PES packet (PID 256, PTS 90000 + 3600 a frame, an SPS start code every 25th frame, so IDR
    /// packets stand at index 1, 76, 151 and 226), an audio PES packet (PID 257) and a packet
    /// without a PES, and the first 100 bytes of one more packet.
    /// </summary>
    public class TSreaderTests : IDisposable
    {
        readonly string datei = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ts");

        public TSreaderTests()
        {
            using (FileStream f = File.Create(datei))
            {
                f.Write(new byte[] { 0x00, 0x11, 0x22 }, 0, 3);
                f.Write(Paket(0, 0x00, 0x00, 0xB0, 0x0D, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xF0, 0x00), 0, 188);
                for (int frame = 0; frame < 100; frame++)
                {
                    byte[] video = Paket(256, 0x00, 0x00, 0x01, 0xE0, 0x00, 0x00, 0x80, 0x80, 0x05);
                    PTS.setPES_PTSField(video, 13, 90000 + 3600 * frame);
                    if (frame % 25 == 0)
                    {
                        new byte[] { 0x00, 0x00, 0x00, 0x01, 0x67 }.CopyTo(video, 18);
                    }
                    byte[] audio = Paket(257, 0x00, 0x00, 0x01, 0xC0, 0x00, 0x00, 0x80, 0x80, 0x05);
                    PTS.setPES_PTSField(audio, 13, 90000 + 3600 * frame);
                    f.Write(video, 0, 188);
                    f.Write(audio, 0, 188);
                    f.Write(Paket(256), 0, 188);
                }
                f.Write(Paket(256), 0, 100);
            }
        }

        public void Dispose()
        {
            File.Delete(datei);
        }

        [Fact]
        public void OpensAStreamFile()
        {
            using (TSreader.TSreader r = new TSreader.TSreader(datei))
            {
                Assert.Equal(3, r.FirstSyncBytePosition);
                Assert.Equal(256, r.VideoPID);
                Assert.Equal(new List<long> { 257 }, r.AudioPIDs);
                Assert.Equal(301, r.PaketCount);
                Assert.Equal(0, r.CurrentPaket);
            }
        }

        [Fact]
        public void StepsToBothEnds()
        {
            using (TSreader.TSreader r = new TSreader.TSreader(datei))
            {
                Assert.True(r.GetNextTSPaket().HasPAT);
                Assert.Null(r.GetPrevTSPaket());
                Assert.Equal(90000, r.GetNextIDRTSPaket().Pes.getPTS());
                Assert.Equal(2, r.CurrentPaket);
                Assert.Null(r.GetPrevIDRTSPaket());

                r.SetToFirstSyncByte();
                r.GetNextIDRTSPaket();
                Assert.Equal(180000, r.GetNextIDRTSPaket().Pes.getPTS());
                Assert.Equal(77, r.CurrentPaket);
                Assert.Equal(90000, r.GetPrevIDRTSPaket().Pes.getPTS());
                Assert.Equal(2, r.CurrentPaket);

                while (r.GetNextTSPaket() != null) { }
                Assert.Equal(301, r.CurrentPaket);
                Assert.Null(r.GetNextTSPaket());
                Assert.Null(r.GetNextIDRTSPaket());
                Assert.Equal(257, r.GetPrevTSPaket().PID);
                Assert.Equal(300, r.CurrentPaket);
            }
        }

        [Fact]
        public void SeeksByTime()
        {
            using (TSreader.TSreader r = new TSreader.TSreader(datei))
            {
                TransportPacket.TransportPacket p = r.FindTSPaketFromTime(2000);
                Assert.InRange(p.Pes.getPTS(), 270000 - 8999, 270000 + 8999);

                Assert.Equal(270000, r.FindIDRTSPaketFromTime(2000).Pes.getPTS());
                Assert.Equal(152, r.CurrentPaket);
                Assert.Equal(90000, r.FindIDRTSPaketFromTime(0).Pes.getPTS());
                Assert.Equal(2, r.CurrentPaket);
                Assert.Equal(90000, r.FindIDRTSPaketFromTime(-5000).Pes.getPTS());
                // Halfway between the IDRs at 1000 and 2000 ms the earlier one is taken.
                Assert.Equal(180000, r.FindIDRTSPaketFromTime(1500).Pes.getPTS());
                Assert.Equal(77, r.CurrentPaket);
                // After the last PES packet the last IDR packet is the nearest.
                Assert.Equal(360000, r.FindIDRTSPaketFromTime(10000).Pes.getPTS());
                Assert.Equal(227, r.CurrentPaket);

                // From the end of the file the seeks find what they find on a fresh reader.
                p = r.FindTSPaketFromTime(1000);
                while (r.GetNextTSPaket() != null) { }
                Assert.Equal(p.TsPacketArray, r.FindTSPaketFromTime(1000).TsPacketArray);
                while (r.GetNextTSPaket() != null) { }
                Assert.Equal(180000, r.FindIDRTSPaketFromTime(1000).Pes.getPTS());
            }
        }
    }
}
