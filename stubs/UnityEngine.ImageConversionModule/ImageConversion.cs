// Stand-in for Unity's image decoding: reads a PNG's size from its header, decodes no pixels.
using System;
using System.Buffers.Binary;

namespace UnityEngine {
    public static class ImageConversion {
        private static readonly byte[] s_pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(s_pngSignature)) {
                return false;
            }
            // The IHDR chunk follows the signature: width at byte 16, height at byte 20.
            return tex.Reinitialize(
                BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)),
                BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
        }
    }
}
