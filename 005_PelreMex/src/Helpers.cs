namespace PelreMex
{
    public static class Helpers
    {
        /// <summary>The buffer, or a new one when it is shorter than bytesRequired</summary>
        public static byte[] Ensure(byte[] buffer, int bytesRequired)
        {
            return buffer == null || buffer.Length < bytesRequired ? new byte[bytesRequired] : buffer;
        }

        /// <summary>A copy of the array with item added at its end</summary>
        public static T[] Push<T>(this T[] array, T item)
        {
            var result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }

        /// <summary>A copy of the array without its last item</summary>
        public static T[] Pop<T>(this T[] array)
        {
            return array[..^1];
        }
    }
}
