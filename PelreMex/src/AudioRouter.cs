namespace PelreMex
{
    /// <summary>
    /// The service's router: each destination's received packet goes out of the source with the same index
    /// </summary>
    public class AudioRouter : IAudioHandler
    {
        public void AudioCallback(byte[][] rxData, byte[][] txData)
        {
            // Streams without a partner are skipped and each copy is cut to the shorter buffer,
            // e.g. 288 into 192 copies 192.
            for (int i = 0; i < Math.Min(rxData.Length, txData.Length); i++)
            {
                Buffer.BlockCopy(rxData[i], 0, txData[i], 0, Math.Min(rxData[i].Length, txData[i].Length));
            }
        }
    }
}
