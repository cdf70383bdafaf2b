/*
 * Loads an RGB image once, in the static constructor, from a gzip-compressed embedded resource,
 * and samples it bilinearly by UV. The stream holds two Int32 dimensions followed by
 * width*height*3 colour bytes. A missing resource, a dimension outside 2..4096 or a short read
 * throws from the static constructor, which leaves the type unusable for the rest of the run.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace CursedRingPrototype
{
    internal static class FaceAtlas
    {
        private static readonly int width, height;
        private static readonly byte[] rgb;

        static FaceAtlas()
        {
            using (Stream resource = typeof(FaceAtlas).Assembly.GetManifestResourceStream("CursedRingPrototype.FaceAtlas"))
            {
                if (resource == null) throw new InvalidDataException("Embedded face albedo is missing.");
                using (GZipStream gzip = new GZipStream(resource, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(gzip))
                {
                    width = reader.ReadInt32();
                    height = reader.ReadInt32();
                    if (width < 2 || height < 2 || width > 4096 || height > 4096) throw new InvalidDataException("Invalid face albedo dimensions.");
                    // The 4096 cap keeps this product at most 50,331,648 bytes, so checked never
                    // trips for accepted sizes.
                    rgb = reader.ReadBytes(checked(width * height * 3));
                    if (rgb.Length != width * height * 3) throw new InvalidDataException("Incomplete face albedo.");
                }
            }
        }

        public static Color Sample(float u, float v)
        {
            // v is flipped, so v = 0 maps to the last row. For example, width 3 and u 0.75 give x
            // = 1.5, an even blend of columns 1 and 2.
            float x = Mathf.Clamp01(u) * (width - 1), y = (1f - Mathf.Clamp01(v)) * (height - 1);
            // x1 and y1 stop at the last column or row, so u or v of 1 gives a fraction of 0 and
            // samples the edge pixel alone.
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(width-1, x0+1), y1 = Math.Min(height-1, y0+1);
            float tx = x - x0, ty = y - y0;
            float Mix(int channel) {
                float top = Mathf.Lerp(Channel(x0,y0,channel), Channel(x1,y0,channel), tx);
                float bottom = Mathf.Lerp(Channel(x0,y1,channel), Channel(x1,y1,channel), tx);
                return Mathf.Lerp(top, bottom, ty);
            }
            return new Color(Mix(0), Mix(1), Mix(2));
        }
        /// <summary>
        /// Pixels are stored row by row at three bytes each, and each byte is scaled to the range
        /// 0..1.
        /// </summary>
        private static float Channel(int x,int y,int channel) => rgb[(y * width + x) * 3 + channel] / 255f;
    }
}
