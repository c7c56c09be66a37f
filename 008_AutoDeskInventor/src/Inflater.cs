/*
 * Decompresses a bit-packed stream of stored and Huffman-coded blocks into an output stream.
 * InflateReader pulls bits through BitReader, reads each block header to pick a block type and
 * code tables, then decodes literals and back-references into the caller's buffer. Every produced
 * byte is also written to a SlidingWindow, which is what later back-references copy from. Read may
 * stop partway through a block or a match and resumes from the state kept in its fields on the
 * next call.
 */
using System;
using System.IO;

internal sealed class Inflater
{
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        InflateReader reader = new InflateReader(input);
        int count;
        // Read returns 0 only once every block has been consumed, so this loop copies the whole
        // decompressed stream.
        while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, count);
        }
    }

    public sealed class InflateReader
    {
        /// <summary>
        /// Per-block state: storedRemaining counts bytes left in a stored block, while copyLength
        /// and copyDistance hold a match that did not fit in the last buffer. blockType is -1
        /// whenever a new header must be read.
        /// </summary>
        private BitReader bits;
        private TableDefinition tables;
        private bool lastBlock;
        private int storedRemaining;
        private long blockStart;
        private long blockEnd;
        private bool finished;
        private int copyLength;
        private bool blockEnded;
        /// <summary>
        /// Sized so a distance is accepted only if it does not exceed this length and has already
        /// been written.
        /// </summary>
        private SlidingWindow window = new SlidingWindow(32769);
        private int blockType = -1;
        private int copyDistance = -1;

        public InflateReader(Stream input)
        {
            bits = new BitReader(input);
        }

        /// <summary>
        /// Fills up to count bytes, reading block headers as needed. A block's data is done when
        /// ReadBlockData returns 0, which resets blockType so the next header is read. Fewer than
        /// count bytes come back only once the last block is exhausted.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;
            if (finished)
                return 0;

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !finished)
                {
                    finished = !ReadBlockHeader();
                }
                if (finished)
                    break;

                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                    total += read;
                else
                    blockType = -1;
            }
            return total;
        }

        /// <summary>
        /// Returns false only when the previous header had the last-block flag set, which ends the
        /// stream in Read.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (lastBlock)
                return false;

            // bytePosition grows by bits read, so blockStart and blockEnd are bit counts.
            blockStart = bits.bytePosition;
            lastBlock = bits.ReadBits(1) > 0;
            blockType = bits.ReadBits(4);

            // A stored block drops to a byte boundary and reads a 16-bit length combined with a
            // constant. blockEnded is set so ReadBlockData skips the Huffman branch for it.
            if (blockType == 3)
            {
                bits.AlignToByte();
                storedRemaining = bits.ReadBits(16) ^ 54742;
                tables = null;
                blockEnded = true;
            }
            else if (blockType == 7)
            {
                storedRemaining = 0;
                tables = InflateTables.FixedTable;
                blockEnded = false;
            }
            else if (blockType == 2)
            {
                LengthEntry[] literalEntries;
                LengthEntry[] distanceEntries;
                ReadDynamicTables(bits, out literalEntries, out distanceEntries);
                storedRemaining = 0;
                tables = InflateTables.BuildTable(literalEntries, distanceEntries);
                blockEnded = false;
            }

            blockEnd = bits.bytePosition;
            return true;
        }

        /// <summary>
        /// Returns how many bytes were written. Zero means the block is finished: a stored block
        /// has no bytes left, or a Huffman block has already read its end symbol.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;

            if (blockType == 3)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    length = bits.ReadBytes(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockEnded)
            {
                // Finishes a match left over from the previous call before any new symbol is
                // decoded.
                if (copyLength > 0)
                    CopyMatch(buffer, ref offset, ref count);

                while (count > 0)
                {
                    int symbol = DecodeSymbol(bits, tables.LiteralTree);
                    // Symbol 256 ends the block. The bytes produced so far are returned, and the
                    // next call returns 0.
                    blockEnded = symbol == 256;
                    if (blockEnded)
                        break;

                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= 285)
                    {
                        int length = ReadLength(bits, symbol);
                        int distance = ReadDistance(bits, tables.DistanceTree);
                        // A distance beyond the window or beyond all bytes ever written would
                        // reach bytes that do not exist.
                        if (distance <= 0 || distance > window.size || distance > window.totalWritten)
                            throw new InvalidDataException("Invalid match distance in compressed data.");
                        copyDistance = distance;
                        copyLength = length;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }

            blockEnd = bits.bytePosition;
            return offset - start;
        }

        /// <summary>
        /// Copies up to count bytes of the pending match and keeps the rest in copyLength. For
        /// overlapping matches only copyDistance bytes are fetched and the chunk is repeated. With
        /// distance 1 and length 5, one byte is read from the window and written five times.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(copyLength, count);
            byte[] chunk = window.GetBytes(copyDistance, Math.Min(length, copyDistance));
            count -= length;
            copyLength -= length;

            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                window.Write(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Returns true only if the full count was decoded and discarded. It returns false if the
        /// stream ended first.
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

        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Walks the tree one bit at a time, taking the One child on a 1 bit. Reaching a missing
        /// child means the bits match no code.
        /// </summary>
        private static int DecodeSymbol(BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
            {
                node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
            }
            if (node == null)
                throw new InvalidDataException("Invalid code in compressed data.");
            return node.Value;
        }

        /// <summary>
        /// For example, if GetLengthBase gives base 11 with 1 extra bit, the result is 11 or 12,
        /// depending on that bit.
        /// </summary>
        private static int ReadLength(BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            InflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
                return baseLength + reader.ReadBits(extraBits);
            return baseLength;
        }

        private static int ReadDistance(BitReader reader, HuffmanNode tree)
        {
            int code = DecodeSymbol(reader, tree);
            // The decoded code indexes both distance tables, so it is checked against both before
            // use.
            if (code < 0 || code >= InflateTables.DistanceBase.Length || code >= InflateTables.DistanceExtraBits.Length)
                throw new InvalidDataException("Invalid distance code in compressed data.");
            int baseDistance = InflateTables.DistanceBase[code];
            int extraBits = InflateTables.DistanceExtraBits[code];
            if (extraBits <= 0)
                return baseDistance;
            return baseDistance + reader.ReadBits(extraBits);
        }

        /// <summary>
        /// Reads the header counts: 257–288 literal/length codes, 1–32 distance codes and 4–19
        /// code-length codes. Each code-length code is stored in 3 bits, in CodeLengthOrder's
        /// sequence, and those not sent stay zero.
        /// </summary>
        private void ReadDynamicTables(BitReader reader, out LengthEntry[] literalEntries, out LengthEntry[] distanceEntries)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = InflateTables.CodeLengthOrder;
            int[] codeLengths = new int[19];

            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = reader.ReadBits(3);
            }

            HuffmanNode codeLengthTree = InflateTables.BuildTree(InflateTables.CreateEntries(codeLengths));
            // Literal and distance lengths arrive as one run, so a repeat may cross from the
            // literal part into the distance part before the split below.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literalEntries = new LengthEntry[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalEntries[i].Length = lengths[i];
            }
            InflateTables.AssignCodes(literalEntries);

            distanceEntries = new LengthEntry[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceEntries[i].Length = lengths[i + literalCount];
            }
            InflateTables.AssignCodes(distanceEntries);
        }

        /// <summary>
        /// Symbols 0–15 are literal lengths. 16 repeats the previous length 3–6 times, 17 gives
        /// 3–10 zeros and 18 gives 11–138 zeros. Zeros rely on the array's default value, so only
        /// the index moves.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;

            while (index < count)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    // Symbol 16 at index 0 has no earlier length to copy.
                    if (index == 0 || index + repeat > count)
                        throw new InvalidDataException("Invalid code length repeat in compressed data.");
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    if (index + zeros > count)
                        throw new InvalidDataException("Invalid code length repeat in compressed data.");
                    // Advances one less than the run because the shared index++ below adds the
                    // last step. For example, index 5 with 5 zeros ends at index 10.
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    if (index + zeros > count)
                        throw new InvalidDataException("Invalid code length repeat in compressed data.");
                    index += zeros - 1;
                }
                index++;
            }
            return lengths;
        }
    }

    /// <summary>
    /// Serves bits least-significant first from a 32-bit buffer, refilled a byte at a time.
    /// bytePosition counts bits consumed, not bytes.
    /// </summary>
    private sealed class BitReader
    {
        private uint buffer;
        private int bitIndex;
        private int bitCount;
        private Stream stream;
        internal long bytePosition;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        /// <summary>
        /// count must stay small enough that buffered bits fit in 32 bits. Callers here ask for at
        /// most 16. For example, from empty, ReadBits(3) loads one byte and returns its low 3 bits.
        /// A following ReadBits(5) returns the upper 5 bits and resets the buffer.
        /// </summary>
        internal int ReadBits(int count)
        {
            bytePosition += count;

            int needed = count - (bitCount - bitIndex);
            while (needed > 0)
            {
                // ReadByte returns -1 at end of stream, and the checked cast turns that into an
                // OverflowException.
                buffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                needed -= 8;
            }

            int result = (int)(buffer >> bitIndex) & ((1 << count) - 1);
            bitIndex += count;

            if (bitCount == bitIndex)
            {
                bitCount = bitIndex = 0;
                buffer = 0u;
                return result;
            }

            // Shifts out consumed whole bytes so bitIndex stays below 8 and new bytes can be added
            // above bitCount.
            if (bitIndex >= 8)
            {
                buffer >>= bitIndex;
                bitCount -= bitIndex;
                bitIndex = 0;
            }
            return result;
        }

        /// <summary>
        /// Drops every buffered bit not yet read, so the next read starts at a fresh byte from the
        /// stream. The dropped bits are still counted in bytePosition.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitIndex)
                bytePosition += bitCount - bitIndex;
            bitCount = bitIndex = 0;
            buffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream. This is valid only right after AlignToByte, when no bits
        /// remain buffered.
        /// </summary>
        internal int ReadBytes(byte[] target, int offset, int count)
        {
            int read = stream.Read(target, offset, count);
            // Stream.Read may return fewer bytes than asked for. The position grows by the bytes
            // actually read, times 8, and the caller goes on with that count.
            bytePosition += read << 3;
            return read;
        }
    }

    /// <summary>
    /// Ring buffer holding the most recent size bytes of output. position is the next write slot,
    /// and totalWritten counts every byte ever written.
    /// </summary>
    private sealed class SlidingWindow
    {
        private byte[] data;
        private int position;
        internal int size;
        internal long totalWritten;

        internal SlidingWindow(int windowSize)
        {
            size = windowSize;
            data = new byte[windowSize];
        }

        internal void WriteByte(byte value)
        {
            data[position++] = value;
            if (position >= size)
                position = 0;
            totalWritten++;
        }

        internal void Write(byte[] source, int offset, int count)
        {
            totalWritten += count;

            // When the input is at least as long as the window, only its last size bytes are kept,
            // placed from slot 0.
            if (count >= size)
            {
                Array.Copy(source, offset + count - size, data, 0, size);
                position = 0;
                return;
            }

            // Splits a write that runs past the end. The first part fills up to the end and the
            // rest continues at slot 0.
            if (position + count > size)
            {
                int first = size - position;
                int second = position + count - size;
                Array.Copy(source, offset, data, position, first);
                Array.Copy(source, offset + first, data, 0, second);
                position = second;
                return;
            }

            Array.Copy(source, offset, data, position, count);
            position += count;
            if (position == size)
                position = 0;
        }

        /// <summary>
        /// Returns length bytes starting distance bytes back from position. Callers keep length at
        /// or below distance. For example, with position 10, distance 20 and length 15, tail is 10:
        /// ten bytes come from the window's end and five from its start.
        /// </summary>
        internal byte[] GetBytes(int distance, int length)
        {
            byte[] result = new byte[length];

            if (position >= distance)
            {
                Array.Copy(data, position - distance, result, 0, length);
                return result;
            }

            int tail = distance - position;
            if (tail >= length)
            {
                Array.Copy(data, size - tail, result, 0, length);
                return result;
            }

            Array.Copy(data, size - tail, result, 0, tail);
            Array.Copy(data, 0, result, tail, length - tail);
            return result;
        }
    }
}
