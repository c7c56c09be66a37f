/*
 * Decompresses a bit stream of Huffman-coded literals and length/distance back-references, split
 * into blocks that each start with a one-bit last-block flag and a three-bit type. InflateDecoder
 * pulls bits through BitReader and decodes symbols with trees from InflateTables, either the fixed
 * table or one built from the block's header. It copies every output byte into an OutputWindow so
 * that back-references can reach earlier output. Read can stop and resume at any point because the
 * block type, the stored bytes left and a half-copied match are kept in fields between calls.
 * CopyStream, Skip and Drain are loops over Read.
 */
using System;
using System.IO;

internal sealed class Inflater
{
    /// <summary>
    /// Decodes all of input into output in 4096-byte pieces and stops at the first Read that
    /// returns 0.
    /// </summary>
    public static void CopyStream(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        InflateDecoder decoder = new InflateDecoder(input);
        int read;
        while ((read = decoder.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflateDecoder
    {
        private const int StoredBlock = 5;
        private const int FixedBlock = 6;
        private const int DynamicBlock = 1;
        private const int EndOfBlock = 256;
        private const int MaxLengthSymbol = 285;
        /// <summary>
        /// XORed with the 16-bit length field of a stored block to get its byte count.
        /// </summary>
        private const int StoredLengthKey = 42800;

        private BitReader reader;
        private HuffmanTable table;
        private bool lastBlock;
        /// <summary>
        /// Bytes of the current stored block not yet copied out.
        /// </summary>
        private int storedRemaining;
        private long blockStart;
        private long position;
        private bool finished;
        /// <summary>
        /// Bytes of a back-reference still owed when the caller's buffer filled mid-match.
        /// pendingDistance holds its distance so the next call can finish it.
        /// </summary>
        private int pendingLength;
        /// <summary>
        /// Set when the end-of-block symbol has been decoded. Stored blocks set it at once so the
        /// Huffman branch of ReadBlock never runs for them.
        /// </summary>
        private bool blockDone;
        /// <summary>
        /// Each back-reference distance is checked against this size and against the count of bytes
        /// written.
        /// </summary>
        private OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// A negative value means no block is active, so Read must parse a header first.
        /// </summary>
        private int blockType = -1;
        private int pendingDistance = -1;

        public InflateDecoder(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Fills up to count bytes and crosses block boundaries on its own. A ReadBlock result of 0
        /// ends the current block, and the loop then reads the next header. It returns less than
        /// count only after the last block is used up, and 0 from then on.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !finished)
                {
                    // ReadBlockHeader fails only once a block flagged as last has already been
                    // read, so this marks the stream as finished.
                    finished = !ReadBlockHeader();
                }

                if (finished)
                {
                    break;
                }

                int read = ReadBlock(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    blockType = -1;
                }
            }

            return total;
        }

        /// <summary>
        /// Reads the flag and type bits and sets up the state ReadBlock needs for that type. It
        /// returns false when the previous header carried the last-block flag.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (lastBlock)
            {
                return false;
            }

            blockStart = reader.position;
            lastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);

            if (blockType == StoredBlock)
            {
                // Stored data begins on a byte boundary. Dropping the leftover bits lets ReadBytes
                // read straight from the stream.
                reader.AlignToByte();
                storedRemaining = reader.ReadBits(16) ^ StoredLengthKey;
                table = null;
                blockDone = true;
            }
            else if (blockType == FixedBlock)
            {
                storedRemaining = 0;
                table = InflateTables.FixedTable;
                blockDone = false;
            }
            else if (blockType == DynamicBlock)
            {
                HuffmanEntry[] literalEntries;
                HuffmanEntry[] distanceEntries;
                ReadDynamicTrees(reader, out literalEntries, out distanceEntries);
                storedRemaining = 0;
                table = InflateTables.BuildTable(literalEntries, distanceEntries);
                blockDone = false;
            }

            position = reader.position;
            return true;
        }

        /// <summary>
        /// Decodes into buffer from offset and returns the number of bytes written, which is 0 once
        /// the block has nothing left. Every byte also goes to the window so that later blocks can
        /// reference it.
        /// </summary>
        private int ReadBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;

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
            else if (!blockDone)
            {
                // A match cut short by a full buffer in the previous call is finished before new
                // symbols are decoded.
                if (pendingLength > 0)
                {
                    CopyPending(buffer, ref offset, ref count);
                }

                while (count > 0)
                {
                    int symbol = DecodeSymbol(reader, table.LiteralTree);
                    // The loop stops either when the output space runs out or at end-of-block. In
                    // the first case the block stays active for the next call.
                    blockDone = symbol == EndOfBlock;
                    if (blockDone)
                    {
                        break;
                    }

                    if (symbol < EndOfBlock)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= MaxLengthSymbol)
                    {
                        int length = ReadLength(reader, symbol);
                        int distance = ReadDistance(reader, table.DistanceTree);
                        // A distance of 0, one past the window, or one that reaches before the
                        // first byte ever written has nothing to copy, so the data is rejected.
                        if (distance <= 0 || distance > window.size || distance > window.totalWritten)
                        {
                            throw new InvalidDataException();
                        }

                        pendingDistance = distance;
                        pendingLength = length;
                        CopyPending(buffer, ref offset, ref count);
                    }
                }
            }

            position = reader.position;
            return offset - start;
        }

        /// <summary>
        /// Copies min(pendingLength, count) bytes of the pending match and keeps the rest pending.
        /// When the distance is shorter than the length, the source overlaps the output, so the
        /// first distance bytes are repeated. For example, with distance 3, length 8 and window
        /// ending in "abc", the chunk "abc" is written twice and then its first 2 bytes, giving
        /// "abcabcab".
        /// </summary>
        private void CopyPending(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(pendingLength, count);
            // CopyRecent needs a length no larger than the distance. Capping the length here lets
            // the repetition above cover longer matches.
            byte[] chunk = window.CopyRecent(pendingDistance, Math.Min(length, pendingDistance));
            count = count - length;
            pendingLength = pendingLength - length;

            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset = offset + chunk.Length;
                length -= chunk.Length;
                // The window advances by each repeated chunk, so a resumed copy with the same
                // distance finds the same period.
                window.Write(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset = offset + length;
            window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Decodes and discards count bytes. Returns false if the stream ended before that many
        /// were produced.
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

        private static int DecodeSymbol(BitReader bits, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
            {
                // Walks one bit per tree level until a leaf is reached. A 1 bit takes One and a 0
                // bit takes Zero.
                node = bits.ReadBits(1) > 0 ? node.One : node.Zero;
            }

            return node.Value;
        }

        /// <summary>
        /// Looks up the base length and extra-bit count for a length symbol, then adds that many
        /// raw bits to the base.
        /// </summary>
        private static int ReadLength(BitReader bits, int symbol)
        {
            int baseLength;
            int extraBits;
            InflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + bits.ReadBits(extraBits);
            }

            return baseLength;
        }

        /// <summary>
        /// Decodes a distance code with the block's distance tree and turns it into a distance the
        /// same way ReadLength does.
        /// </summary>
        private static int ReadDistance(BitReader bits, HuffmanNode tree)
        {
            int code = DecodeSymbol(bits, tree);
            int baseDistance = InflateTables.DistanceBase[code];
            int extraBits = InflateTables.DistanceExtraBits[code];
            if (extraBits <= 0)
            {
                return baseDistance;
            }

            return baseDistance + bits.ReadBits(extraBits);
        }

        /// <summary>
        /// Reads the three header counts (257 to 288 literal/length codes, 1 to 32 distance codes,
        /// 4 to 19 code-length codes), then the 3-bit code-length code lengths. From these it
        /// decodes one combined list of code lengths and splits it into the two tables' entries.
        /// </summary>
        private void ReadDynamicTrees(BitReader bits, out HuffmanEntry[] literalEntries, out HuffmanEntry[] distanceEntries)
        {
            int literalCount = bits.ReadBits(5) + 257;
            int distanceCount = bits.ReadBits(5) + 1;
            int codeLengthCount = bits.ReadBits(4) + 4;
            int[] order = InflateTables.CodeLengthOrder;
            int[] codeLengthLengths = new int[19];

            // Lengths are stored in the permuted order of CodeLengthOrder. Entries that are not
            // read stay 0.
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengthLengths[order[i]] = bits.ReadBits(3);
            }

            HuffmanNode codeLengthTree = InflateTables.BuildTree(InflateTables.CreateEntries(codeLengthLengths));
            // Both tables' lengths are decoded as one sequence, so a run can carry on from the
            // literal lengths into the distance lengths.
            int[] lengths = ReadCodeLengths(bits, codeLengthTree, literalCount + distanceCount);

            literalEntries = new HuffmanEntry[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalEntries[i].Length = lengths[i];
            }

            InflateTables.AssignCodes(literalEntries);

            distanceEntries = new HuffmanEntry[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceEntries[i].Length = lengths[i + literalCount];
            }

            InflateTables.AssignCodes(distanceEntries);
        }

        /// <summary>
        /// Symbols 0 to 15 are lengths as they stand. 16 repeats the previous length 3 to 6 times,
        /// 17 writes 3 to 10 zeros and 18 writes 11 to 138 zeros. The zero runs only move index,
        /// because a new int array is already all zeros.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader bits, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];

            for (int index = 0; index < count; index++)
            {
                int symbol = DecodeSymbol(bits, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = bits.ReadBits(2) + 3;
                    // A repeat needs a previous length to copy and must not run past count.
                    if (index == 0 || index + repeat > count)
                    {
                        throw new InvalidDataException();
                    }

                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }

                    // One is subtracted because the for loop's index++ adds the last step. For
                    // example, a repeat of 4 at index 10 fills indices 10 to 13 and the next
                    // symbol goes to index 14.
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = bits.ReadBits(3) + 3;
                    if (index + zeros > count)
                    {
                        throw new InvalidDataException();
                    }

                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = bits.ReadBits(7) + 11;
                    if (index + zeros > count)
                    {
                        throw new InvalidDataException();
                    }

                    index += zeros - 1;
                }
            }

            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least significant first out of stream bytes. bitBuffer holds the loaded bits,
    /// bitOffset counts those already used and bitCount counts those loaded. position counts bits
    /// consumed, including bits skipped by AlignToByte.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;
        private int bitOffset;
        private int bitCount;
        private Stream stream;
        internal long position;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        internal int ReadBits(int count)
        {
            position = position + count;
            // Fewer than 8 unused bits are ever left over after a read, and bitOffset stays below
            // 8, so the buffer holds under 16 bits when a read begins.
            int needed = count - (bitCount - bitOffset);
            while (needed > 0)
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    throw new EndOfStreamException();
                }

                // Each new byte is placed above the bits already loaded, which keeps the stream
                // order least significant bit first.
                bitBuffer = bitBuffer | (uint)next << bitCount;
                bitCount += 8;
                needed -= 8;
            }

            // Takes count bits starting at bitOffset. For example, with bitOffset 3 and count 4,
            // bits 3 to 6 of the buffer are returned.
            int result = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
            bitOffset += count;
            if (bitCount == bitOffset)
            {
                bitCount = bitOffset = 0;
                bitBuffer = 0u;
                return result;
            }

            // Shifting out whole used bytes keeps the loaded bits within the 32-bit buffer on the
            // next load.
            if (bitOffset >= 8)
            {
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }

            return result;
        }

        /// <summary>
        /// Only bits from the current partly used byte can remain, so clearing them leaves the
        /// stream at a byte boundary.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
            {
                position += bitCount - bitOffset;
            }

            bitCount = bitOffset = 0;
            bitBuffer = 0u;
        }

        internal int ReadBytes(byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);
            // position counts bits, so each byte adds 8.
            position += read << 3;
            return read;
        }
    }

    /// <summary>
    /// A circular buffer of the most recent size bytes. index is the next slot to write, and
    /// totalWritten counts every byte ever written so that distances reaching before the start can
    /// be rejected.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int index;
        internal int size;
        internal long totalWritten;

        internal OutputWindow(int size)
        {
            this.size = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[index++] = value;
            if (index >= size)
            {
                index = 0;
            }

            totalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            totalWritten += count;

            // Only the last size bytes are kept. They fill the whole array in order, so index 0 is
            // both the oldest byte and the next slot to write.
            if (count >= size)
            {
                Array.Copy(data, offset + count - size, buffer, 0, size);
                index = 0;
                return;
            }

            // Splits a write that crosses the end of the array. For example, with size 10, index 8
            // and count 5, 2 bytes go to slots 8 and 9, 3 go to slots 0 to 2, and index becomes 3.
            if (index + count > size)
            {
                int first = size - index;
                int rest = index + count - size;
                Array.Copy(data, offset, buffer, index, first);
                Array.Copy(data, offset + first, buffer, 0, rest);
                index = rest;
                return;
            }

            Array.Copy(data, offset, buffer, index, count);
            index += count;
            if (index == size)
            {
                index = 0;
            }
        }

        /// <summary>
        /// Returns length bytes starting distance bytes behind index. Callers keep length at or
        /// below distance, so the bytes never run past the newest one.
        /// </summary>
        internal byte[] CopyRecent(int distance, int length)
        {
            byte[] result = new byte[length];

            if (index >= distance)
            {
                Array.Copy(buffer, index - distance, result, 0, length);
                return result;
            }

            // The start lies tail bytes before the end of the array. For example, with index 2,
            // distance 5 and length 4, tail is 3, so the last 3 slots are copied first and then
            // slot 0.
            int tail = distance - index;
            if (tail >= length)
            {
                Array.Copy(buffer, size - tail, result, 0, length);
                return result;
            }

            Array.Copy(buffer, size - tail, result, 0, tail);
            Array.Copy(buffer, 0, result, tail, length - tail);
            return result;
        }
    }
}
