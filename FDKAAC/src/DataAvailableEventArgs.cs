/*
 * Carries a byte array and a count of its valid leading bytes; the encoder passes its reused
 * output array here.
 */
using NAudio.Wave;
using System;

namespace FDKAAC
{
    public class DataAvailableEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        public int Length { get; private set; }

        public DataAvailableEventArgs(byte[] Data, int Length)
        {
            this.Data = Data;
            this.Length = Length;
        }
    }
}
