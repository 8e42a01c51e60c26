/*
 * Copies everything from the stream's current position to its end into a new byte array.
 */
using System.IO;

namespace ElvaDex.Mobile.Doctor.Cores.Extensions
{
    public static class StreamExtension
    {
        /// <summary>
        /// Reads the fully.
        /// </summary>
        /// <returns>The fully.</returns>
        /// <param name="input">Input.</param>
        public static byte[] ReadFully(this Stream input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // A stream already at its end produces an empty array.
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
