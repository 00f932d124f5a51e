/*
 * Low-level stream loops. ReadBlock repeats Stream.Read until a count is filled or the stream
 * ends, because one Read may return fewer bytes than asked. ReadAndWrite copies a number of bytes,
 * or everything, from one stream to another through a buffer. ReadAndMove inserts a zero-filled
 * gap at the current position of a read/write stream by shifting the rest toward its end.
 */
using System;
using System.IO;
using FenvoTra.Utils;

namespace FenvoTra.IO.Tools
{
    public class StreamTool
    {
        public static readonly int DEFAULT_BUFFER_SIZE = 64 * SizeUnit.KB;

        public static int ReadBlock(Stream stream, byte[] data, int offset, int count)
        {
            if (stream == null)
                throw new ArgumentNullException("stream", "Stream is null");

            if (data == null)
                throw new ArgumentNullException("data", "Buffer is null");

            if (offset < Value.Zero)
                throw new ArgumentException("Invalid buffer offset: " + offset);

            // Only the upper end of the range is checked against the buffer.
            if (data.Length < offset + count)
                throw new ArgumentException("Buffer size < offset + count: " + data.Length + " < " + (offset + count));

            int read = Value.Zero, left = count;

            while (left > Value.Zero)
            {
                int curRead = stream.Read(data, offset + read, left);
                // A return below 1 is end of stream, so a result under count means the data ran
                // out.
                if (curRead < 1)
                    break;

                left -= curRead;
                read += curRead;
            }

            return read;
        }

        public static long ReadAndWrite(Stream reader, long bytesToRead, byte[] buffer, Stream writer)
        {
            if (reader == null)
                return Value.Invalid;

            // A negative count becomes Value.Invalid, which the loop below treats as no limit and
            // reads to the end.
            if (bytesToRead < Value.Zero)
                bytesToRead = Value.Invalid;

            int bufferSize;
            byte[] tmpBuffer;

            // A missing or empty buffer is replaced by one of DEFAULT_BUFFER_SIZE; a given buffer
            // is reused as scratch and its contents are overwritten.
            if (buffer == null || buffer.Length < Value.One)
            {
                bufferSize = StreamTool.DEFAULT_BUFFER_SIZE;
                tmpBuffer  = new byte[bufferSize];
            }
            else
            {
                bufferSize = buffer.Length;
                tmpBuffer  = buffer;
            }

            long read        = Value.Zero;
            int  curRead;
            long bytesLeft;

            while ((bytesLeft = (bytesToRead == Value.Invalid ? Int64.MaxValue : bytesToRead - read)) > Value.Zero)
            {
                // Each read asks for the smaller of buffer size and bytes left. Example with a
                // 65536-byte buffer and 150000 bytes wanted: reads of 65536, 65536 and 18928.
                curRead = reader.Read(tmpBuffer, Value.Zero, (bufferSize < bytesLeft) ? bufferSize : ((int)bytesLeft));
                if (curRead < Value.One)
                    break;

                // A null writer still reads and counts the bytes, so the return is bytes consumed
                // either way.
                if (writer != null)
                    writer.Write(tmpBuffer, Value.Zero, curRead);

                read += curRead;
            }

            return read;
        }

        /// <summary>
        /// Shifts the data from the current position to the end of the stream forward by
        /// bytesToMove bytes in place, after the first write of pendingBuffer. Two buffers alternate
        /// so each chunk is read before the write that would overwrite it.
        /// </summary>
        public static long ReadAndMove(Stream reader, int bytesToMove)
        {
            if (reader == null)
                return Value.Invalid;

            if (bytesToMove == Value.Zero)
                return Value.Zero;

            if (bytesToMove < Value.Zero)
                return Value.Invalid;
            
            // The buffer is at least bytesToMove long, so the first chunk, which the gap
            // overwrites, fits in one buffer.
            int bufferSize     = bytesToMove > DEFAULT_BUFFER_SIZE ? bytesToMove : DEFAULT_BUFFER_SIZE;

            // pendingBuffer starts as newly allocated zero bytes, so the first write fills the gap
            // with zeros.
            byte[] pendingBuffer = new byte[bufferSize];
            byte[] readBuffer    = new byte[bufferSize];

            byte[] writtenBuffer = null;
            bool   firstIteration = true;

            int curRead        = Value.Zero;

            long startPosition = reader.Position;
            long position      = startPosition;
            long result        = Value.Zero;

            while (true)
            {
                int curBytesToMove;
                if (firstIteration)
                {
                    curBytesToMove = bytesToMove;
                }
                else
                {
                    curBytesToMove = bufferSize;

                    // The buffers rotate: the chunk just read becomes the one to write, and the
                    // buffer just written is reused for reading.
                    pendingBuffer = readBuffer;
                    readBuffer   = writtenBuffer;
                    bytesToMove  = curRead;
                }

                if (position != startPosition)
                    reader.Position = position;

                curRead = StreamTool.ReadBlock(reader, readBuffer, Value.Zero, curBytesToMove);
                firstIteration   = false;

                position      += curRead;
                if (startPosition != position)
                    reader.Position = startPosition;

                // Example: ABCDEF at position 2 with bytesToMove 2 ends as AB, two zero bytes,
                // then CDEF, and the method returns 6, the gap plus the 4 moved bytes.
                reader.Write(pendingBuffer, Value.Zero, bytesToMove);

                startPosition += bytesToMove;
                result        += bytesToMove;

                writtenBuffer = pendingBuffer;

                // Nothing to read?
                if (curRead < Value.One)
                    break;

                // Is there a gap of bytes between current write position and next read position
                if (position < startPosition)
                {
                    // The write has passed the read position, so the bytes already held in
                    // readBuffer are written now and the loop ends before reading data it has
                    // overwritten.
                    reader.Write(readBuffer, Value.Zero, curRead);
                    result        += curRead; 
                    break;
                }
            }

            return result;
        }
    }
}
