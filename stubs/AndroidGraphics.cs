// Stand-in for Android.Graphics: colours and bitmaps, which compress to real PNG files.
using System;
using System.IO;
using System.IO.Compression;

namespace Android.Graphics
{
    public struct Color
    {
        public int Argb { get; }
        public Color(int argb) { Argb = argb; }
        public static Color Transparent => new Color(0);
    }

    public class Bitmap
    {
        public enum Config { Argb8888 }
        public enum CompressFormat { Png }

        readonly int[] pixels;
        public int Width { get; }
        public int Height { get; }

        Bitmap(int width, int height) { Width = width; Height = height; pixels = new int[width * height]; }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height);

        /// <summary>
        /// An x past Width that is still inside the array writes into the next row instead of
        /// throwing, unlike Android's SetPixel, which rejects out-of-range coordinates.
        /// </summary>
        public void SetPixel(int x, int y, int color) => pixels[y * Width + x] = color;

        /// <summary>
        /// Always writes an 8-bit RGBA PNG and returns true; quality is unused, as Android also
        /// ignores it for PNG.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < Height; y++)
            {
                raw.WriteByte(0); // no filter
                for (int x = 0; x < Width; x++)
                {
                    int c = pixels[y * Width + x];
                    raw.Write(new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24) });
                }
            }
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
                raw.WriteTo(z);

            stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, Width);
            BigEndian(header, 4, Height);
            header[8] = 8; // bits per channel
            header[9] = 6; // RGBA
            Chunk(stream, "IHDR", header);
            Chunk(stream, "IDAT", data.ToArray());
            Chunk(stream, "IEND", Array.Empty<byte>());
            return true;
        }

        static void Chunk(Stream stream, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BigEndian(chunk, 0, data.Length);
            for (int i = 0; i < 4; i++)
                chunk[4 + i] = (byte)type[i];
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < data.Length + 8; i++)
            {
                crc ^= chunk[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian(chunk, data.Length + 8, (int)~crc);
            stream.Write(chunk);
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }
}
