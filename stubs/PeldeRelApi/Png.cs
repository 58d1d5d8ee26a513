// Stand-in for the directory web service's picture store: every picture it has is served as a
// blank (light grey) PNG of the size asked, encoded here (zlib from System.IO.Compression).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PeldeRelApi
{
    public static class Png
    {
        static readonly uint[] CrcTable = new uint[256];

        static Png()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                CrcTable[n] = c;
            }
        }

        public static byte[] Blank(int width, int height)
        {
            var header = new byte[13];
            WriteUInt32(header, 0, (uint)width);
            WriteUInt32(header, 4, (uint)height);
            header[8] = 8; // bit depth; colour type 0 (grey), compression, filter and interlace 0

            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = new byte[width + 1]; // filter byte 0, then one grey byte per pixel
                Array.Fill(row, (byte)0xE0, 1, width);
                for (int y = 0; y < height; y++)
                    zlib.Write(row, 0, row.Length);
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", pixels.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            WriteUInt32(chunk, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < chunk.Length - 4; i++)
                crc = CrcTable[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8);
            WriteUInt32(chunk, chunk.Length - 4, crc ^ 0xFFFFFFFF);
            stream.Write(chunk);
        }

        static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
