namespace Tests
{
    /// <summary>
    /// Builds the 188-byte packets the tests read.
    /// </summary>
    internal static class Pakete
    {
        /// <summary>
        /// A payload-only packet (adaptation field control 1, counter 0) on pid with the payload at
        /// byte 4 and the rest filled with 0xFF.
        /// </summary>
        public static byte[] Paket(int pid, params byte[] payload)
        {
            byte[] paket = new byte[188];
            for (int i = 0; i < paket.Length; i++)
            {
                paket[i] = 0xFF;
            }
            paket[0] = 0x47;
            paket[1] = (byte)(pid >> 8);
            paket[2] = (byte)pid;
            paket[3] = 0x10;
            payload.CopyTo(paket, 4);
            return paket;
        }
    }
}
