/*
 * Prints the reader's stream details, then reads packets one by one until one carries a PAT and
 * prints each program's PMT PID from it. It then seeks by the time in the second argument. The
 * tests show that this seek finds the same packet wherever the reader stands, so the earlier PAT
 * scan does not change its result.
 */
using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// The start: opens a .ts file, prints what TSreader finds, the PAT's program map and the IDR
    /// packet nearest a time in ms.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count prints the usage line and exits with code 1 before any file
            // is opened.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- FILE.ts MS");
                return 1;
            }
            using (TSreader.TSreader reader = new TSreader.TSreader(args[0]))
            {
                Console.WriteLine("FirstSyncBytePosition = " + reader.FirstSyncBytePosition);
                Console.WriteLine("VideoPID              = " + reader.VideoPID);
                Console.WriteLine("AudioPIDs             = " + string.Join(", ", reader.AudioPIDs));
                Console.WriteLine("PaketCount            = " + reader.PaketCount);

                TransportPacket.TransportPacket p;
                // The empty loop only advances the reader; it stops on the first PAT packet, or on
                // null at the end of the file.
                while ((p = reader.GetNextTSPaket()) != null && !p.HasPAT) { }
                // A null here means the file holds no PAT packet, so no program map is printed.
                if (p != null)
                {
                    foreach (KeyValuePair<int, int> programm in p.Pat.Programm_map_PID)
                    {
                        Console.WriteLine("Programm " + programm.Key + " -> PMT PID " + programm.Value);
                    }
                }

                // long.Parse throws a FormatException on a non-numeric argument. After the seek,
                // CurrentPaket stands one past the returned packet: in the tests, an IDR at index
                // 1 leaves CurrentPaket at 2.
                TransportPacket.TransportPacket idr = reader.FindIDRTSPaketFromTime(long.Parse(args[1]));
                Console.WriteLine("IDR: CurrentPaket " + reader.CurrentPaket + ", PID " + idr.PID + ", PTS " + idr.Pes.getPTS());
            }
            return 0;
        }
    }
}
