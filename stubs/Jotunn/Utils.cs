// Stand-in for the Jotunn modding library: asset helpers. Images are only measured, not decoded:
// the engine stand-in draws nothing, so a texture of the image's size is all a sprite needs here.
using System;
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// A sprite the size of the PNG or JPEG file at path, pivot in the middle. Null when the file
        /// is missing or its size can't be read.
        /// </summary>
        public static Sprite LoadSpriteFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not read image " + path + ": " + ex.Message);
                return null;
            }
            if (!TryReadPngSize(data, out int w, out int h) && !TryReadJpegSize(data, out w, out h))
            {
                Jotunn.Logger.LogWarning("Not a readable PNG or JPEG image: " + path);
                return null;
            }
            var tex = new Texture2D(w, h);
            tex.name = Path.GetFileNameWithoutExtension(path);
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
            if (sprite != null) sprite.name = tex.name;
            return sprite;
        }

        // PNG: 8-byte signature, then the IHDR chunk (length, "IHDR", width, height as big-endian).
        private static bool TryReadPngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++) if (d[i] != sig[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = BigEndian32(d, 16);
            h = BigEndian32(d, 20);
            return w > 0 && h > 0;
        }

        // JPEG: walk the marker segments to a start-of-frame marker, which holds height then width.
        private static bool TryReadJpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 3 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; } // fill byte
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8)) { i += 2; continue; } // no length
                if (marker == 0xD9 || marker == 0xDA) return false; // end of image / scan data before any frame
                int len = (d[i + 2] << 8) | d[i + 3];
                if (len < 2) return false;
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    if (i + 8 >= d.Length) return false;
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }

        private static int BigEndian32(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
    }
}
