/*
 * Decompresses a stream of blocks, stored raw or Huffman-coded with literal and length/distance
 * symbols, and writes the result to an output stream. Decompress pulls fixed-size chunks from an
 * Inflater. The Inflater reads block headers and data through a BitReader on demand and records
 * every produced byte in a circular OutputWindow, so later matches can copy from recent output.
 * Block type, remaining stored bytes and a partly copied match persist between Read calls, so
 * output can be requested in any chunk size.
 */
using System;
using System.IO;

internal sealed class InflateHelper
{
    /// <summary>
    /// Keeps writing each chunk until the Inflater returns zero bytes, which happens once the last
    /// block has been consumed. Neither stream is closed here.
    /// </summary>
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        Inflater inflater = new Inflater(input);
        int len;
        while ((len = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, len);
        }
    }

    /// <summary>
    /// Pull-style decoder: each Read resumes where the previous call stopped, and parses a new
    /// block header whenever blockType is -1.
    /// </summary>
    public sealed class Inflater
    {
        private const int StoredBlock = 4;
        private const int FixedBlock = 13;
        private const int DynamicBlock = 11;
        private const int StoredLengthKey = 17538;
        private const int EndOfBlockSymbol = 256;
        private const int MaxLengthSymbol = 285;

        private BitReader reader;
        private HuffmanTrees trees;
        private bool isLastBlock;
        /// <summary>
        /// Bytes still to copy from the current stored block.
        /// </summary>
        private int storedRemaining;
        private long blockStart;
        private long position;
        private bool finished;
        /// <summary>
        /// Match bytes still owed when a length/distance copy did not fit in the caller's buffer;
        /// CopyMatch finishes them at the start of the next ReadBlockData.
        /// </summary>
        private int copyLength;
        /// <summary>
        /// Set when the end-of-block symbol is decoded, so the next ReadBlockData returns 0 and
        /// Read moves on to the next header.
        /// </summary>
        private bool endOfBlock;
        /// <summary>
        /// Circular history of the last 32769 output bytes, which length/distance matches copy
        /// from.
        /// </summary>
        private OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// -1 means no block is open and the next Read must parse a header.
        /// </summary>
        private int blockType = -1;
        private int copyDistance = -1;

        public Inflater(Stream input)
        {
            reader = new BitReader(input);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
                return 0;

            int total = 0;
            while (total < count)
            {
                // ReadBlockHeader returns false only after the block flagged as last has been
                // consumed, which ends decoding for good.
                while (blockType < 0 && !finished)
                    finished = !ReadBlockHeader();

                if (finished)
                    break;

                // A return of 0 means the current block is exhausted, so blockType is reset and
                // the loop parses the next header. Apart from exceptions, Read returns fewer than
                // count bytes only after finished is set.
                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                    total += read;
                else
                    blockType = -1;
            }
            return total;
        }

        private bool ReadBlockHeader()
        {
            if (isLastBlock)
                return false;

            // blockStart and position record reader.bytePosition, which grows by one for each bit
            // consumed.
            blockStart = reader.bytePosition;
            // The header is one last-block flag bit followed by a 4-bit block type.
            isLastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(4);

            if (blockType == StoredBlock)
            {
                // Stored data starts on a byte boundary. The 16-bit length that follows loads
                // exactly two bytes and empties the bit buffer, so ReadBlockData can then read raw
                // bytes straight from the stream.
                reader.AlignToByte();
                storedRemaining = reader.ReadBits(16) ^ StoredLengthKey;
                trees = null;
                endOfBlock = true;
            }
            else if (blockType == FixedBlock)
            {
                storedRemaining = 0;
                // Fixed blocks share prebuilt trees; dynamic blocks carry their own code lengths
                // right after the header.
                trees = DeflateTables.FixedTrees;
                endOfBlock = false;
            }
            else if (blockType == DynamicBlock)
            {
                HuffmanCode[] literals;
                HuffmanCode[] distances;
                ReadDynamicTrees(reader, out literals, out distances);
                storedRemaining = 0;
                trees = DeflateTables.CreateTrees(literals, distances);
                endOfBlock = false;
            }

            position = reader.bytePosition;
            return true;
        }

        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;

            // Raw bytes are also fed to the window so later blocks can match against them. Once
            // storedRemaining reaches 0 this returns 0, which ends the block.
            if (blockType == StoredBlock)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    length = reader.ReadBytes(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!endOfBlock)
            {
                // Finish a match left over from the previous call before decoding new symbols.
                if (copyLength > 0)
                    CopyMatch(buffer, ref offset, ref count);

                while (count > 0)
                {
                    // Symbols below 256 are literal bytes and 256 ends the block. Symbols 257 to
                    // 285 start a match whose length extra bits are read before the distance code.
                    int symbol = ReadSymbol(reader, trees.Literals);
                    endOfBlock = symbol == EndOfBlockSymbol;
                    if (endOfBlock)
                        break;

                    if (symbol < EndOfBlockSymbol)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= MaxLengthSymbol)
                    {
                        int length = ReadLength(reader, symbol);
                        int distance = ReadDistance(reader, trees.Distances);
                        // The match is kept in fields so CopyMatch can stop when the caller's
                        // buffer is full and resume on the next call.
                        copyDistance = distance;
                        copyLength = length;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }

            position = reader.bytePosition;
            return offset - start;
        }

        /// <summary>
        /// Copies min(copyLength, count) bytes from distance back. The history fetch is capped at
        /// distance bytes, and a longer match repeats that chunk, which reproduces overlapping
        /// matches: with history ending in "ab", distance 2 and length 5, the output is "ababa".
        /// Every piece also goes into the window, so a resumed copy still sees the right history.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(copyLength, count);
            byte[] chunk = window.CopyFromHistory(copyDistance, Math.Min(length, copyDistance));
            count = count - length;
            copyLength = copyLength - length;

            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset = offset + chunk.Length;
                length -= chunk.Length;
                window.Write(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset = offset + length;
            window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Discards up to count decoded bytes in steps of at most 1024. Returns false if decoding
        /// ended before count bytes were skipped.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards everything up to the end of the last block.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Walks the tree one bit per level, going Right on 1 and Left on 0, until it reaches a
        /// leaf.
        /// </summary>
        private static int ReadSymbol(BitReader reader, HuffmanNode node)
        {
            while (!node.IsLeaf)
            {
                if (reader.ReadBits(1) > 0)
                    node = node.Right;
                else
                    node = node.Left;
            }
            return node.Value;
        }

        /// <summary>
        /// The length is the table base for the symbol plus extraBits read as an unsigned number;
        /// symbols with no extra bits use the base alone.
        /// </summary>
        private static int ReadLength(BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            DeflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
                return baseLength + reader.ReadBits(extraBits);
            return baseLength;
        }

        /// <summary>
        /// The distance code is decoded with the block's distance tree, then turned into base plus
        /// extra bits, as for lengths.
        /// </summary>
        private static int ReadDistance(BitReader reader, HuffmanNode node)
        {
            int code = ReadSymbol(reader, node);
            int baseDistance = DeflateTables.DistanceBase[code];
            int extraBits = DeflateTables.DistanceExtraBits[code];
            if (extraBits <= 0)
                return baseDistance;
            int extra = reader.ReadBits(extraBits);
            return baseDistance + extra;
        }

        /// <summary>
        /// Reads counts of literal/length codes (257 to 288), distance codes (1 to 32) and
        /// code-length codes (4 to 19). Code-length lengths arrive 3 bits each in CodeLengthOrder,
        /// and any not sent stay 0. They build a small tree that decodes one run-length-coded array
        /// covering both alphabets. That array is then split into literal and distance depths, and
        /// AssignCodes turns each part into codes.
        /// </summary>
        private void ReadDynamicTrees(BitReader reader, out HuffmanCode[] literals, out HuffmanCode[] distances)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = DeflateTables.CodeLengthOrder;
            int[] codeLengths = new int[19];

            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = reader.ReadBits(3);
            }

            HuffmanNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.FromLengths(codeLengths));
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literals = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literals[i].Depth = lengths[i];
            }
            DeflateTables.AssignCodes(literals);

            distances = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distances[i].Depth = lengths[i + literalCount];
            }
            DeflateTables.AssignCodes(distances);
        }

        /// <summary>
        /// 0 to 15 are literal lengths, and 16 repeats the previous length 3 to 6 times. 17 and 18
        /// skip 3 to 10 and 11 to 138 entries, which stay 0 from array creation. i advances by
        /// count - 1 because the loop adds one: code 17 with extra bits 2 gives 5 zeros, i moves 4,
        /// then the increment lands on the next unfilled entry.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int total)
        {
            int[] lengths = new int[total];
            for (int i = 0; i < total; i++)
            {
                int code = ReadSymbol(reader, tree);
                if (code < 16)
                {
                    lengths[i] = code;
                }
                else if (code == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int j = 0; j < repeat; j++)
                    {
                        lengths[i + j] = lengths[i - 1];
                    }
                    i += repeat - 1;
                }
                else if (code == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    i += zeros - 1;
                }
                else if (code == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    i += zeros - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least significant first from bytes pulled one at a time off the stream.
    /// </summary>
    private sealed class BitReader
    {
        /// <summary>
        /// bitBuffer holds loaded bits, bitCount is how many are valid and bitIndex is the next
        /// unread one.
        /// </summary>
        private uint bitBuffer;
        private int bitIndex;
        private int bitCount;
        private Stream stream;
        internal long bytePosition;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        /// <summary>
        /// Loads whole bytes until count bits are available, then masks them out. With bitIndex 6,
        /// bitCount 8 and count 3, one byte is loaded above bit 8 and bits 6 to 8 are returned. The
        /// buffer then shifts right by 9, leaving bitCount 7 and bitIndex 0. At end of stream,
        /// ReadByte's -1 fails the checked cast with OverflowException.
        /// </summary>
        internal int ReadBits(int count)
        {
            bytePosition += count;
            int needed = count - (bitCount - bitIndex);
            while (needed > 0)
            {
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                needed -= 8;
            }

            int result = (int)(bitBuffer >> bitIndex) & ((1 << count) - 1);
            bitIndex += count;
            // A fully consumed buffer resets to empty; otherwise consumed whole bytes are shifted
            // out to keep room in the 32-bit buffer.
            if (bitCount == bitIndex)
            {
                bitCount = bitIndex = 0;
                bitBuffer = 0u;
                return result;
            }
            if (bitIndex >= 8)
            {
                bitBuffer >>= bitIndex;
                bitCount -= bitIndex;
                bitIndex = 0;
            }
            return result;
        }

        /// <summary>
        /// Drops buffered bits not yet read and counts them as consumed, so the next read starts on
        /// a fresh byte from the stream.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitIndex)
                bytePosition += bitCount - bitIndex;
            bitCount = bitIndex = 0;
            bitBuffer = 0u;
        }

        /// <summary>
        /// Reads raw bytes straight from the stream, bypassing the bit buffer, so it lines up only
        /// when that buffer is empty. It may return fewer than count bytes, and the counter
        /// advances 8 per byte.
        /// </summary>
        internal int ReadBytes(byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);
            bytePosition += read << 3;
            return read;
        }
    }

    /// <summary>
    /// position is the next write slot; totalWritten counts all bytes ever written.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int position;
        internal int capacity;
        internal long totalWritten;

        internal OutputWindow(int size)
        {
            capacity = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= capacity)
                position = 0;
            totalWritten++;
        }

        /// <summary>
        /// When count reaches capacity, only the last capacity bytes are kept, starting at slot 0.
        /// Otherwise the data is copied in one piece or split across the wrap point.
        /// </summary>
        internal void Write(byte[] data, int offset, int count)
        {
            totalWritten += count;

            if (count >= capacity)
            {
                Array.Copy(data, offset + count - capacity, buffer, 0, capacity);
                position = 0;
                return;
            }

            if (position + count > capacity)
            {
                int first = capacity - position;
                int rest = position + count - capacity;
                Array.Copy(data, offset, buffer, position, first);
                Array.Copy(data, offset + first, buffer, 0, rest);
                position = rest;
                return;
            }

            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == capacity)
                position = 0;
        }

        /// <summary>
        /// Returns length bytes starting distance bytes before position. With capacity 32769,
        /// position 3, distance 5 and length 4, wrapped is 2, so slots 32767 and 32768 are copied,
        /// then slots 0 and 1. CopyMatch keeps length at most distance, so the result never reaches
        /// past position.
        /// </summary>
        internal byte[] CopyFromHistory(int distance, int length)
        {
            byte[] result = new byte[length];
            if (position < distance)
            {
                int wrapped = distance - position;
                if (wrapped >= length)
                {
                    Array.Copy(buffer, capacity - wrapped, result, 0, length);
                }
                else
                {
                    Array.Copy(buffer, capacity - wrapped, result, 0, wrapped);
                    Array.Copy(buffer, 0, result, wrapped, length - wrapped);
                }
            }
            else
            {
                Array.Copy(buffer, position - distance, result, 0, length);
            }
            return result;
        }
    }
}
