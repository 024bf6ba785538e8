// Stands in for the AviFile library: writes a new AVI file holding one uncompressed video stream.
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace AviFile
{
    public class AviManager
    {
        // RIFF 'AVI ' header (12), hdrl list (8 + 192) and the head of the movi list (12)
        private const int HEADER_SIZE = 224;
        private const int AVIF_HASINDEX = 0x10;
        private const int AVIIF_KEYFRAME = 0x10;

        private readonly BinaryWriter _writer;
        private VideoStream _stream;

        /// <summary>
        ///  Creates the file at fileName, or overwrites it; opening an existing file is not supported.
        /// </summary>
        public AviManager(string fileName, bool open)
        {
            if (open)
                throw new NotSupportedException("This AviFile replacement only writes new files.");
            _writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
        }

        /// <summary>
        ///  Starts the one video stream; the first frame fixes its width and height. No codec is
        ///  here, so the frames stay uncompressed whatever isCompressed says.
        /// </summary>
        public VideoStream AddVideoStream(bool isCompressed, int frameRate, Bitmap firstFrame)
        {
            _stream = new VideoStream(_writer, frameRate, firstFrame.Width, firstFrame.Height);
            _writer.Write(new byte[HEADER_SIZE]); // filled in by Close
            _stream.AddFrame(firstFrame);
            return _stream;
        }

        /// <summary>
        ///  Writes the index, completes the headers and closes the file.
        /// </summary>
        public void Close()
        {
            int frames = _stream.FrameCount;
            int chunkSize = 8 + _stream.FrameSize;
            int moviSize = 4 + frames * chunkSize;

            WriteFourCC("idx1"); _writer.Write(16 * frames);
            for (int i = 0; i < frames; i++)
            {
                WriteFourCC("00db"); _writer.Write(AVIIF_KEYFRAME);
                // offset of the chunk from the 'movi' list type
                _writer.Write(4 + i * chunkSize); _writer.Write(_stream.FrameSize);
            }

            _writer.Seek(0, SeekOrigin.Begin);
            WriteFourCC("RIFF"); _writer.Write((int)_writer.BaseStream.Length - 8); WriteFourCC("AVI ");
            WriteFourCC("LIST"); _writer.Write(192); WriteFourCC("hdrl");

            WriteFourCC("avih"); _writer.Write(56);
            _writer.Write(1000000 / _stream.FrameRate); // microseconds per frame
            _writer.Write(_stream.FrameSize * _stream.FrameRate); // bytes per second
            _writer.Write(0); // padding granularity
            _writer.Write(AVIF_HASINDEX);
            _writer.Write(frames);
            _writer.Write(0); // initial frames
            _writer.Write(1); // streams
            _writer.Write(_stream.FrameSize); // suggested buffer size
            _writer.Write(_stream.Width);
            _writer.Write(_stream.Height);
            _writer.Write(new byte[16]); // reserved

            WriteFourCC("LIST"); _writer.Write(116); WriteFourCC("strl");
            WriteFourCC("strh"); _writer.Write(56);
            WriteFourCC("vids"); WriteFourCC("DIB ");
            _writer.Write(0); // flags
            _writer.Write(0); // priority and language
            _writer.Write(0); // initial frames
            _writer.Write(1); _writer.Write(_stream.FrameRate); // scale and rate: rate / scale frames a second
            _writer.Write(0); // start
            _writer.Write(frames); // length
            _writer.Write(_stream.FrameSize); // suggested buffer size
            _writer.Write(-1); // default quality
            _writer.Write(0); // sample size, 0 for video
            _writer.Write((short)0); _writer.Write((short)0); _writer.Write((short)_stream.Width); _writer.Write((short)_stream.Height);

            // BITMAPINFOHEADER: a positive height means bottom-up rows
            WriteFourCC("strf"); _writer.Write(40);
            _writer.Write(40); _writer.Write(_stream.Width); _writer.Write(_stream.Height);
            _writer.Write((short)1); _writer.Write((short)24);
            _writer.Write(0); // BI_RGB, uncompressed
            _writer.Write(_stream.FrameSize);
            _writer.Write(new byte[16]); // resolution, colours used and important

            WriteFourCC("LIST"); _writer.Write(moviSize); WriteFourCC("movi");
            _writer.Close();
        }

        private void WriteFourCC(string fourCC)
        {
            _writer.Write(Encoding.ASCII.GetBytes(fourCC));
        }
    }
}
