/*
 * Reads an MPEG transport stream file packet by packet and seeks in it by presentation timestamp
 * (PTS). The constructor moves to the first sync byte and finds the first video IDR packet, which
 * sets the video PID and the PTS reference. It then collects audio PIDs, counts packets and
 * rewinds. Each Get method first moves to a sync byte and then reads one packet-sized buffer.
 * Backward reads step two packets back, and FindTSPaket does a binary search on PES PTS values.
 * FindIDRTSPaket uses that result to pick the nearer IDR packet on either side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TransportPacket;

namespace TSreader
{
    public class TSreader : BinaryReader
    {
        /// <summary>
        /// Byte offset that packet indices, the packet count and the lower limit of backward reads
        /// are all measured from.
        /// </summary>
        private long firstSyncBytePos;

        /// <summary>
        /// PTS of the first video IDR packet; the FromTime methods add it, so time zero maps to
        /// that packet.
        /// </summary>
        private long firstVideoPTS;


        /// <summary>
        /// IDR searches accept only exactly 0xE0 as video, while the audio test masks with 0xE0, so
        /// IDs 0xC0 to 0xDF all count.
        /// </summary>
        private byte VideoStreamID = 0xE0;
        private byte AudioStreamID = 0xC0;

        /// <summary>
        /// Whole packets from the first sync byte to the end of the file, with any trailing partial
        /// packet dropped; it is computed once in the constructor.
        /// </summary>
        private long paketCount;

        public long PaketCount
        {
            get { return paketCount; }
        }

        public long CurrentPaket
        {
            get
            {
                // Integer division gives the index of the packet that holds the position; two and
                // a half packet lengths past the first sync byte gives 2.
                return (BaseStream.Position - firstSyncBytePos) / TransportPacket.TransportPacket.TSPacketLenght;
            }
        }

        private long videoPID;

        public long FirstSyncBytePosition
        {
            get { return firstSyncBytePos; }
        }

        public long VideoPID
        {
            get { return videoPID; }
        }

        private List<long> audioPIDs;

        public List<long> AudioPIDs
        {
            get { return audioPIDs; }
        }

        /// <summary>
        /// Half-width, in 90 kHz PTS ticks, of the window in which FindTSPaket accepts a packet as
        /// a match.
        /// </summary>
        long ZeitToleranz = 9000;   //ca. 0,1 sek

        public TSreader(string filename)
            : base(File.OpenRead(filename))
        {
            try
            {
                // With no sync byte at all, BinaryReader.ReadByte throws EndOfStreamException at
                // the end of the stream, and the catch below handles it.
                while (ReadByte() != TransportPacket.TransportPacket.SyncByte) { }
                BaseStream.Position -= 1;
                firstSyncBytePos = BaseStream.Position;

            
                // The audio scan below continues from just after this packet, not from the file
                // start.
                TransportPacket.TransportPacket p = GetNextIDRTSPaket();
                if (p == null)
                    throw new InvalidDataException("No video IDR packet in " + filename);
                firstVideoPTS = p.Pes.getPTS();
                videoPID = p.PID;
                audioPIDs = FindAllAudioPIDs();
                paketCount = (BaseStream.Length - firstSyncBytePos) / TransportPacket.TransportPacket.TSPacketLenght;

                // Rewinds so that the first read after construction returns packet 0.
                BaseStream.Position = FirstSyncBytePosition;
            }
            catch
            {
                // The caller gets no reader to dispose, so the file opened above is closed here.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Collects PIDs whose PES stream ID is in the audio range or private_stream_1/2, in order
        /// of first appearance and without duplicates, reading from the current position.
        /// </summary>
        private List<long> FindAllAudioPIDs()
        {
            List<long> pids = new List<long>();
            // The cap bounds the scan on large files; the end of the file stops it sooner.
            for (int i = 0; i < 9000; i++)
            {
                TransportPacket.TransportPacket p = GetNextTSPaket();
                if (p == null) break;
                if (p.HasPES)
                {
                    if (((p.Pes.StreamID & 0xE0) == AudioStreamID ||
                            p.Pes.StreamID == StreamType.private_stream_1 ||
                            p.Pes.StreamID == StreamType.private_stream_2) & !pids.Contains(p.PID))
                    {
                        pids.Add(p.PID);
                    }
                }
            }
            return pids;
        }

        /// <summary>
        /// Steps onto the next 0x47 byte; at the end of the file the stream stays there.
        /// </summary>
        private void SyncToNextSyncByte()
        {
            int b;
            do
            {
                b = BaseStream.ReadByte();
            } while (b != TransportPacket.TransportPacket.SyncByte && b != -1);
            // At the end of the file the stream stays at its end, so the next Read returns 0 and
            // callers return null.
            if (b == TransportPacket.TransportPacket.SyncByte)
            {
                BaseStream.Position -= 1;
            }
        }

        public void SetToFirstSyncByte()
        {
            BaseStream.Position = FirstSyncBytePosition;   
        }

        public TransportPacket.TransportPacket GetNextTSPaket()
        {
            SyncToNextSyncByte();
            byte[] buffer = new byte[TransportPacket.TransportPacket.TSPacketLenght];
            int pos = Read(buffer, 0, buffer.Length);
            // A partial packet at the end of the file is no packet; the stream goes back to its
            // start, so that it stays on a packet boundary.
            if (pos < buffer.Length)
            {
                BaseStream.Position -= pos;
                return null;
            }
            return new TransportPacket.TransportPacket(buffer);

        }

        /// <summary>
        /// Moves to a sync byte only before the first read; the reads after that assume packets
        /// follow back to back. Returns null at the end of the file, leaving the stream on the last
        /// whole-packet boundary.
        /// </summary>
        public TransportPacket.TransportPacket GetNextIDRTSPaket()
        {
            SyncToNextSyncByte();
            byte[] buffer = new byte[TransportPacket.TransportPacket.TSPacketLenght];
            int pos = Read(buffer, 0, buffer.Length);
            if (pos < buffer.Length)
            {
                BaseStream.Position -= pos;
                return null;
            }
            TransportPacket.TransportPacket tsp = new TransportPacket.TransportPacket(buffer);

            while (!tsp.IsIDR || tsp.Pes.StreamID != VideoStreamID)
            {
                pos = Read(buffer, 0, buffer.Length);
                if (pos < buffer.Length)
                {
                    BaseStream.Position -= pos;
                    return null;
                }
                tsp = new TransportPacket.TransportPacket(buffer);
            }

            return tsp;
        }

        /// <summary>
        /// After packet 5 has been read, the stream sits at packet 6; stepping back two packets
        /// reads packet 4 and leaves the stream at 5, so repeated calls walk backward.
        /// </summary>
        public TransportPacket.TransportPacket GetPrevTSPaket()
        {
            SyncToNextSyncByte();
            byte[] buffer = new byte[TransportPacket.TransportPacket.TSPacketLenght];
            if (BaseStream.Position - 2 * (buffer.Length) < FirstSyncBytePosition) return null;
            BaseStream.Position -= 2*(buffer.Length);
            int pos = Read(buffer, 0, buffer.Length);
            if (pos == 0) return null;
            return new TransportPacket.TransportPacket(buffer);

        }

        /// <summary>
        /// Walks backward the same way until it reads a video IDR packet, and returns null on
        /// reaching the first sync byte.
        /// </summary>
        public TransportPacket.TransportPacket GetPrevIDRTSPaket()
        {
            SyncToNextSyncByte();
            byte[] buffer = new byte[TransportPacket.TransportPacket.TSPacketLenght];
            TransportPacket.TransportPacket tsp;
            do
            {   
                if (BaseStream.Position - 2 * (buffer.Length) < FirstSyncBytePosition) return null;
                BaseStream.Position -= 2 * (buffer.Length);
                int pos = Read(buffer, 0, buffer.Length);
                if (pos == 0) return null;
                tsp = new TransportPacket.TransportPacket(buffer);
            } while (!tsp.IsIDR || tsp.Pes.StreamID != VideoStreamID);
            
            return tsp;
        }

        /// <summary>
        /// Binary search over byte offsets from the first sync byte. It returns the first packet
        /// within ZeitToleranz of pts and leaves the stream just after that packet.
        /// </summary>
        public TransportPacket.TransportPacket FindTSPaket(long pts)
        {
            SyncToNextSyncByte();

            BaseStream.Position = FirstSyncBytePosition;
            long startpull = 0;
            long endpull = BaseStream.Length - FirstSyncBytePosition;
            TransportPacket.TransportPacket act;
            long zaehler = 0;
            do
            {
                zaehler++;
                long middlepull = startpull + (endpull - startpull) / 2;
                // Rounds the midpoint down to a packet boundary, so 2.7 packet lengths becomes 2.
                middlepull = (middlepull / TransportPacket.TransportPacket.TSPacketLenght) * TransportPacket.TransportPacket.TSPacketLenght;
                BaseStream.Position = middlepull + FirstSyncBytePosition;
                // Packets without a PES have no PTS to compare, so the search keeps reading until
                // one has. With none up to the end of the file, the search goes on in the first half.
                do
                {
                    act = GetNextTSPaket();
                } while (act != null && !act.HasPES);
                if (act == null)
                {
                    endpull = middlepull;
                    continue;
                }
                if (act.Pes.getPTS() > pts - ZeitToleranz &&
                    act.Pes.getPTS() < pts + ZeitToleranz) return act;
                if (act.Pes.getPTS() > pts) endpull = middlepull;
                if (act.Pes.getPTS() < pts) startpull = middlepull;

            } while (zaehler <= 10000);
            return act;
        }

        public TransportPacket.TransportPacket FindIDRTSPaket(long pts)
        {
            FindTSPaket(pts);
            // Start of the packet just found. The backward search begins with the packet before
            // it, and the forward search includes the packet itself.
            long mp = BaseStream.Position - TransportPacket.TransportPacket.TSPacketLenght;

            TransportPacket.TransportPacket prev = GetPrevIDRTSPaket();
            // The position after each candidate is kept so the stream can be left just after
            // whichever packet is returned.
            long prevPosAfterRead = BaseStream.Position;

            BaseStream.Position = mp;  
            TransportPacket.TransportPacket next = GetNextIDRTSPaket();
            long nextPosAfterRead = BaseStream.Position;

            if (prev == null)
            {
                BaseStream.Position = nextPosAfterRead;  
                return next;
            }
            if (next == null)
            {
                BaseStream.Position = prevPosAfterRead;
                return prev;
            }
            // With pts 1000, prev at 400 and next at 1500, 600 > 500 picks next; a tie picks prev.
            if (pts - prev.Pes.getPTS() > next.Pes.getPTS() - pts)
            {
                BaseStream.Position = nextPosAfterRead;  
                return next;
            }
            else
            {
                BaseStream.Position = prevPosAfterRead;
                return prev;
            }
        }

        public TransportPacket.TransportPacket FindTSPaketFromTime(long time)
        {
            // The time is treated as milliseconds at 90 ticks each, so 2000 gives firstVideoPTS +
            // 180000.
            long pts = (time * 90)+ firstVideoPTS;
            return FindTSPaket(pts);
        }

        public TransportPacket.TransportPacket FindIDRTSPaketFromTime(long time)
        {
            long pts = (time * 90) + firstVideoPTS;
            return FindIDRTSPaket(pts);
        }
        

    }
}
