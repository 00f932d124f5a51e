/*
 * Presents a base stream as writable by keeping every change in a separate writer stream, while
 * the base is only read. The writer holds a header of signature and block size, then an allocation
 * table with one 8-byte entry per block of the base, then copied blocks appended in the order they
 * are first written. An entry of -1 means the block is still read from the base; otherwise it is
 * the block's offset past the table. The first write to a block copies the whole block, merged
 * with the new bytes, into the writer, and later reads and writes of that block use the copy.
 */
using System;
using System.IO;
using System.Text;
using FenvoTra.Common;
using FenvoTra.IO.Tools;

namespace FenvoTra.IO
{
    public class SnapStream : ParentStream
    {
        #region Const

        /// <summary>
        /// This static initializer can use SIGNATURE_STRING, declared below, because a const is a
        /// compile-time value.
        /// </summary>
        private static readonly byte[] SIGNATURE_BYTES = Encoding.UTF8.GetBytes(SIGNATURE_STRING);

        private const string SIGNATURE_STRING      = "SNAPSHOT_STREAM";
        /// <summary>
        /// The block size is stored as a 4-byte int and each table entry as an 8-byte long, both
        /// through BitConverter in the machine's byte order.
        /// </summary>
        private const int    BLOCK_SIZE_BYTES      = 4;
        private const int    BLOCK_NUMBER_BYTES    = 8;
        private const int    MINIMAL_BLOCK_SIZE    = 512;

        #endregion Const

        #region Private fields

        private readonly long _size;
        private readonly int  _blockSize;

        /// <summary>
        /// _blockCount is fixed by the base length at construction, so the table and the range of
        /// valid block numbers never grow.
        /// </summary>
        private readonly long _blockCount;

        private readonly Stream _writer;
        /// <summary>
        /// _blockBuffer is scratch space for reading table entries; only its first 8 bytes are
        /// used.
        /// </summary>
        private          byte[] _blockBuffer;
        /// <summary>
        /// Copied block data begins here, right after the allocation table, and table entries are
        /// offsets from this point.
        /// </summary>
        private          long   _blocksStartPosition;

        #endregion Private fields

        #region Private methods

        private void checkBuffer(byte[] buffer, int bufferOffset, int checkSize)
        {
            if (buffer == null)
                throw new Exception("Empty buffer");

            int bufferSize = buffer.Length - bufferOffset;

            if (bufferSize < checkSize)
                throw new Exception(string.Format("Buffer is too small: {0} should be: {1}", bufferSize, checkSize));
        }

        private void checkBlockNumber(long blockNumber)
        {
            // Only the upper bound is checked here.
            if (blockNumber > _blockCount - 1)
                throw new Exception(string.Format("Invalid block number: {0}. Maksimum block is: {1}", blockNumber, _blockCount - 1));
        }

        private long getBlockAllocationPosition(long blockNumber)
        {
            // Example: the 15-byte signature plus 4 bytes of block size puts the entry for block 3
            // at 15 + 4 + 3 * 8 = 43.
            return SIGNATURE_BYTES.Length + BLOCK_SIZE_BYTES + (blockNumber * BLOCK_NUMBER_BYTES);
        }

        #region Read

        private string readSignature()
        {
            int  signatureSize = SIGNATURE_BYTES.Length;
            byte[] signature     = new byte[signatureSize];
            _writer.Position = 0;
            int signatureRead = StreamTool.ReadBlock(_writer, signature, 0, signatureSize);
            // init relies on the start of this message to tell a writer too short for a header
            // apart from other failures.
            if (signatureRead < signatureSize)
                throw new Exception(string.Format("Can not read signature. Bytes read: {0} instead of: {1}", signatureRead, signatureSize));
            return Encoding.UTF8.GetString(signature);
        }

        private int readBlockSize()
        {
            byte[] blockSizeBinary = new byte[BLOCK_SIZE_BYTES];
            _writer.Position = SIGNATURE_BYTES.Length;
            int blockSizeRead = StreamTool.ReadBlock(_writer, blockSizeBinary, 0, BLOCK_SIZE_BYTES);
            if (blockSizeRead < BLOCK_SIZE_BYTES)
                throw new Exception(string.Format("Can not read block size. Bytes read: {0} instead of: {1}", blockSizeRead, BLOCK_SIZE_BYTES));
            return BitConverter.ToInt32(blockSizeBinary, 0);
        }

        private long readBlockAllocation(long blockNumber)
        {
            checkBlockNumber(blockNumber);

            checkBuffer(_blockBuffer, 0, BLOCK_NUMBER_BYTES);

            _writer.Position = this.getBlockAllocationPosition(blockNumber);

            int blockAllocationRead = StreamTool.ReadBlock(_writer, _blockBuffer, 0, BLOCK_NUMBER_BYTES);

            if (blockAllocationRead < BLOCK_NUMBER_BYTES)
                throw new Exception(string.Format("Can not read block size. Bytes read: {0} instead of: {1}", blockAllocationRead, BLOCK_NUMBER_BYTES));

            return BitConverter.ToInt64(_blockBuffer, 0);
        }

        private int readBlock(long blockNumber, int positionInBlock, byte[] buffer, int offset, int count)
        {
            // The range must stay inside one block; Read and Write split requests at block
            // boundaries before calling.
            Guard.IsTrue<ArgumentException>(positionInBlock + count <= _blockSize);

            long blockAllocation = readBlockAllocation(blockNumber);

            // A negative entry means the block has no copy yet, and -1 tells Read to fetch the
            // range from the base instead.
            if (blockAllocation < 0)
                return -1;

            _writer.Position = _blocksStartPosition + blockAllocation + positionInBlock;
            return StreamTool.ReadBlock(_writer, buffer, offset, count);
        }

        #endregion Read

        #region Write

        private void writeSignature()
        {
            _writer.Position = 0;
            _writer.Write(SIGNATURE_BYTES, 0, SIGNATURE_BYTES.Length);
        }

        private void writeBlockSize(int blockSize)
        {
            byte[] blockSizeBinary = BitConverter.GetBytes(blockSize);
            _writer.Position = SIGNATURE_BYTES.Length;
            _writer.Write(blockSizeBinary, 0, blockSizeBinary.Length);
        }

        private void writeEmptyAllocationTable(long blockCount)
        {
            // Every entry starts at -1, the mark for a block not yet copied.
            byte[] blockNumberBinary = BitConverter.GetBytes(-1L);
            _writer.Position = SIGNATURE_BYTES.Length + BLOCK_SIZE_BYTES;

            for (long block = 0; block < blockCount; block++)
                _writer.Write(blockNumberBinary, 0, blockNumberBinary.Length);
        }


        private void writeBlockAllocation(long blockNumber, long position)
        {
            _writer.Position = getBlockAllocationPosition(blockNumber);
            byte[] blockPositionBinary = BitConverter.GetBytes(position);
            _writer.Write(blockPositionBinary, 0, blockPositionBinary.Length);
        }

        /// <summary>
        /// Example with 512-byte blocks, writing 100 bytes at position 1100: this is block 2 with
        /// positionInBlock 76, so a new copy gets 76 bytes from base offset 1024, the 100 new
        /// bytes, then 336 bytes from base offset 1200, which appends exactly 512 bytes. The table
        /// entry is written only after all bytes of the copy, so a failure before that leaves the
        /// block marked -1.
        /// </summary>
        private void writeBlock(long blockNumber, int positionInBlock, byte[] buffer, int offset, int count)
        {
            Guard.IsTrue<ArgumentException>(positionInBlock + count <= _blockSize);

            // readBlockAllocation also rejects block numbers past the last one, so a write cannot
            // extend the stream beyond the base's block count.
            long blockAllocation = readBlockAllocation(blockNumber);

            // Overwrite existing data?
            if (blockAllocation >= 0)
            {
                // The block already has a copy, so the bytes go straight into it and the base is
                // not read.
                _writer.Position = _blocksStartPosition + blockAllocation + positionInBlock;
                _writer.Write(buffer, offset, count);
            }
            else
            {
                // Store relative position of block in data stream
                long targetStreamPosition = _writer.Length;

                // Read Data before recent Data to fill not containing Data with real Data
                if (positionInBlock > 0)
                {
                    // The prefix, from the block start up to positionInBlock, is read from
                    // BaseStream after Position is moved to the block start.
                    Position = blockNumber * _blockSize;

                    byte[] temp = new byte[positionInBlock];
                    int read = StreamTool.ReadBlock(BaseStream, temp, 0, positionInBlock);
                    Guard.IsTrue(read == positionInBlock);

                    // The prefix lands at the current end of the writer, so the new copy occupies
                    // targetStreamPosition onward in block order.
                    _writer.Position = targetStreamPosition;
                    _writer.Write(temp, 0, positionInBlock);
                }
                else
                    _writer.Position = targetStreamPosition + positionInBlock;

                // Copy Data to snapshot
                _writer.Write(buffer, offset, count);

                // Read rest of Data to be combined to a full block
                if (positionInBlock + count < _blockSize)
                {
                    BaseStream.Position = blockNumber * _blockSize + positionInBlock + count;

                    int rest = _blockSize - positionInBlock - count;
                    byte[] temp = new byte[rest];
                    int read = StreamTool.ReadBlock(BaseStream, temp, 0, rest);
                    // Only the last block may end past the base; its missing tail stays zero.
                    Guard.IsTrue(read == rest || blockNumber == _blockCount - 1);

                    _writer.Write(temp, 0, rest);
                }

                // Write Position of new Block to snapshot relatively of the begin of the block data
                writeBlockAllocation(blockNumber, targetStreamPosition - _blocksStartPosition);
            }
        }

        #endregion Write

        #region Common

        private int init(long size, int blockSize)
        {
            try
            {
                string existingSignature = readSignature();
                // A matching signature reuses the stored block size and table, and the blockSize
                // argument is ignored.
                if (existingSignature == SIGNATURE_STRING)
                    return readBlockSize();
            }
            catch (Exception e)
            {
                // Only a writer too short for a signature reaches the fresh header; any other read
                // failure propagates. A readable but different signature also falls through and is
                // overwritten.
                if (!e.Message.StartsWith("Can not read signature."))
                    throw;
            }

            writeSignature();
            writeBlockSize(blockSize);
            writeEmptyAllocationTable(this.getBlocksCount(size, blockSize));
            return blockSize;
        }

        private long getBlocksCount(long dataSize, int blockSize)
        {
            // Ceiling division: 1000 bytes in 512-byte blocks gives 1, then 1 * 512 < 1000 raises
            // it to 2; a size of 0 gives 0 blocks.
            long res = dataSize / blockSize;
            if (res * blockSize < dataSize)
                res++;

            return res;
        }

        #endregion Common

        #endregion Private methods

        #region Constructors

        public SnapStream(Stream reader, Stream writer, bool leaveInnerStreamOpen, int blockSize = MINIMAL_BLOCK_SIZE, Action disposeAction = null)
            : base(reader, leaveInnerStreamOpen, disposeAction)
        {
            Guard.IsTrue<ArgumentNullException>(reader != null);
            Guard.IsTrue<ArgumentNullException>(writer != null);
            Guard.IsTrue<ArgumentException>(blockSize >= MINIMAL_BLOCK_SIZE);

            _writer                = writer;

            // The base length is read once, and _size bounds every later read.
            _size                  = reader.Length;
            // init may return the block size stored in an existing writer instead of the argument.
            _blockSize             = init(_size, blockSize);
            _blockCount            = this.getBlocksCount(_size, _blockSize);

            this._blockBuffer       = new byte[_blockSize];
            // Example: a 1000-byte base with 512-byte blocks has 2 table entries, so block data
            // starts at 15 + 4 + 16 = 35.
            this._blocksStartPosition = SIGNATURE_BYTES.Length + BLOCK_SIZE_BYTES + (_blockCount * BLOCK_NUMBER_BYTES);
        }

        #endregion Constructors

        #region Stream

        #region Read

        public override int Read(byte[] buffer, int offset, int count)
        {
            long startPosition       = this.Position;
            // A read stops at the end of the base, so it returns a short count there.
            if (count > _size - startPosition) count = (int)Math.Max(0, _size - startPosition);
            long blockStartNumber    = startPosition / _blockSize;
            // Example with 512-byte blocks: position 500 and count 100 give blockStartNumber 0 and
            // getBlocksCount(600) = 2, so 12 bytes come from block 0 and 88 from block 1.
            long blockNumberToRead   = getBlocksCount(startPosition + count, _blockSize) - blockStartNumber;
            int  read                = 0;

            for (int blockN = 0; blockN < blockNumberToRead; blockN++)
            {
                // On the first pass startPosition can lie inside the block; after a full block it
                // advances to the next block's start, giving 0.
                int positionInBlock = (int)(startPosition - (blockStartNumber + blockN) * _blockSize);
                int sizeInBlock     = _blockSize - positionInBlock;
                int sizeLeft        = count - read;
                int size            = sizeInBlock < sizeLeft ? sizeInBlock : sizeLeft;

                int block_read = readBlock(blockStartNumber + blockN, positionInBlock, buffer, offset + read, size);

                if (block_read < 0)
                {
                    // Block does not exists in stream - read from original reader.
                    block_read = StreamTool.ReadBlock(BaseStream, buffer, offset + read, size);
                    // The base is read from its current position; fewer than 1 byte means it
                    // ended, and the loop stops with what was read so far.
                    if (block_read < 1)
                    {
                        break;
                    }
                }

                read          += block_read;
                startPosition += block_read;

                // A copied block is read from _writer, so Position is set here to keep it at the
                // next unread byte whichever stream served the block.
                if (Position != startPosition)
                    Position = startPosition;
            }

            return read;
        }

        #endregion Read

        #region Write

        /// <summary>
        /// count is not clipped as it is in Read, so a range past the last block fails in
        /// readBlockAllocation. New bytes go only to _writer.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            long startPosition     = this.Position;
            long blockStartNumber  = startPosition / _blockSize;
            long blockCount        = getBlocksCount(startPosition + count, _blockSize) - blockStartNumber;
            int  wrote             = 0;

            for (int blockN = 0; blockN < blockCount; blockN++)
            {
                int positionInBlock  = (int)(startPosition - (blockStartNumber + blockN) * _blockSize);
                int sizeInBlock      = _blockSize - positionInBlock;
                int sizeLeft         = count - wrote;
                int size             = sizeInBlock < sizeLeft ? sizeInBlock : sizeLeft;

                writeBlock(blockStartNumber + blockN, positionInBlock, buffer, offset + wrote, size);

                wrote         += size;
                startPosition += size;

                if (Position != startPosition)
                    Position = startPosition;
            }
        }

        #endregion Write

        #endregion Stream
    }
}
