// Stands in for the AviFile library: the video stream of an AVI file that AviManager writes.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AviFile
{
    public class VideoStream
    {
        private readonly BinaryWriter _writer;

        internal readonly int FrameRate;
        internal readonly int Width;
        internal readonly int Height;
        // Bytes of one 24-bit DIB frame, each row padded to four bytes
        internal readonly int FrameSize;
        internal int FrameCount;

        internal VideoStream(BinaryWriter writer, int frameRate, int width, int height)
        {
            _writer = writer;
            FrameRate = frameRate;
            Width = width;
            Height = height;
            FrameSize = (width * 3 + 3) / 4 * 4 * height;
        }

        /// <summary>
        ///  Appends the bitmap as an uncompressed '00db' frame.
        /// </summary>
        public void AddFrame(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[FrameSize / Height];
            _writer.Write(Encoding.ASCII.GetBytes("00db"));
            _writer.Write(FrameSize);
            // A DIB keeps its bottom row first
            for (int y = Height - 1; y >= 0; y--)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, Width * 3);
                _writer.Write(row);
            }
            bitmap.UnlockBits(data);
            FrameCount++;
        }
    }
}
