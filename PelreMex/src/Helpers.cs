using System.Net.Sockets;

namespace PelreMex
{
    public static class Helpers
    {
        /// <summary>The buffer, or a new one when it is shorter than bytesRequired</summary>
        public static byte[] Ensure(byte[] buffer, int bytesRequired)
        {
            // A null buffer also gets a new one; a longer buffer is returned as is.
            return buffer == null || buffer.Length < bytesRequired ? new byte[bytesRequired] : buffer;
        }

        /// <summary>A copy of the array with item added at its end</summary>
        public static T[] Push<T>(this T[] array, T item)
        {
            // Copies instead of resizing, so a reader holding the old array still sees it
            // unchanged.
            var result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }

        /// <summary>
        /// Hands each datagram the socket receives to handle, on a background thread, until the socket is closed
        /// </summary>
        public static void ReceiveOnThread(this Socket socket, int bufferSize, string name, Action<byte[], int> handle)
        {
            new Thread(() =>
            {
                // One buffer is reused for every datagram, so handle must copy what it keeps
                // before returning.
                var data = new byte[bufferSize];
                while (true)
                {
                    int length;
                    try
                    {
                        // A datagram larger than bufferSize may raise SocketException, which also
                        // ends the loop.
                        length = socket.Receive(data);
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                        return; // stopped
                    }
                    // Exceptions thrown by handle are not caught here.
                    handle(data, length);
                }
            }) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>A copy of the array without its last item</summary>
        public static T[] Pop<T>(this T[] array)
        {
            // Copies all but the last item; an empty array throws.
            return array[..^1];
        }
    }
}
