using System;
using System.IO;

/// <summary>
/// Decompresses deflate-style compressed streams.
/// </summary>
internal sealed class Inflater
{
    /// <summary>
    /// Decompresses all data from the input stream into the output stream.
    /// </summary>
    /// <param name="input">The compressed stream.</param>
    /// <param name="output">A place to store the decompressed data.</param>
    public static void Decompress(Stream input, Stream output)
    {
        var buffer = new byte[4096];
        var stream = new InflaterStream(input);
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Reads decompressed data from an underlying compressed stream.
    /// </summary>
    public sealed class InflaterStream
    {
        private BitReader reader;

        private HuffmanTreeSet trees;

        private bool lastBlock;

        private int storedRemaining;

        private long blockStart;

        private long readPosition;

        private bool finished;

        private int pendingLength;

        private bool blockDone;

        private OutputWindow window = new OutputWindow(32769);

        private int blockType = -1;

        private int copyDistance = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="InflaterStream" /> class.
        /// </summary>
        /// <param name="input">Underlying stream.</param>
        public InflaterStream(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Reads a specified number of decompressed bytes into the byte array at a specified
        /// offset.
        /// </summary>
        /// <param name="buffer">A byte array that receives the data.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing
        /// the decompressed data.</param>
        /// <param name="count">The number of decompressed bytes to read.</param>
        /// <returns>Returns the number of bytes read, or 0 if the end of the stream was reached.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
            {
                return 0;
            }

            var total = 0;
            while (total < count)
            {
                // Header reading repeats until a block type is set or the last block has been
                // passed. This way a block that yields nothing never ends Read early while the
                // caller still wants bytes.
                while (blockType < 0 && !finished)
                {
                    finished = !ReadBlockHeader();
                }

                if (finished)
                {
                    break;
                }

                var read = InflateBlock(buffer, offset + total, count - total);
                // Zero output means the current block is used up, whether stored bytes ran out or
                // the end-of-block symbol was seen. Resetting blockType makes the loop above read
                // the next header.
                if (read <= 0)
                {
                    blockType = -1;
                }
                else
                {
                    total += read;
                }
            }

            return total;
        }

        /// <summary>
        /// Reads the header of the next block.
        /// </summary>
        /// <returns><c>True</c> if a block header was read; <c>false</c> if the last block was already read.</returns>
        private bool ReadBlockHeader()
        {
            if (lastBlock)
            {
                return false;
            }

            blockStart = reader.position;
            lastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);
            if (blockType == 4)
            {
                // Stored data starts on a byte boundary, and the direct byte reads below bypass
                // the bit buffer. Any leftover bits of the current byte are therefore dropped
                // first.
                reader.AlignToByte();
                storedRemaining = reader.ReadBits(16) ^ 0x5183;
                trees = null;
                blockDone = true;
            }
            else if (blockType == 1)
            {
                storedRemaining = 0;
                trees = HuffmanTables.FixedTrees;
                blockDone = false;
            }
            else if (blockType == 3)
            {
                ReadDynamicCodes(reader, out var literalCodes, out var distanceCodes);
                storedRemaining = 0;
                trees = HuffmanTables.CreateTrees(literalCodes, distanceCodes);
                blockDone = false;
            }

            readPosition = reader.position;
            return true;
        }

        /// <summary>
        /// Decompresses data of the current block.
        /// </summary>
        /// <param name="buffer">The array that receives the decompressed data.</param>
        /// <param name="offset">The position in the buffer at which to begin.</param>
        /// <param name="count">The maximum number of bytes to produce.</param>
        /// <returns>The number of bytes produced.</returns>
        private int InflateBlock(byte[] buffer, int offset, int count)
        {
            var start = offset;
            if (blockType == 4)
            {
                if (storedRemaining > 0)
                {
                    var length = Math.Min(count, storedRemaining);
                    length = reader.ReadBytes(buffer, offset, length);
                    window.WriteBytes(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockDone)
            {
                // Finishes a back-reference that a previous call had to cut short because its
                // buffer was full.
                if (pendingLength > 0)
                {
                    CopyPending(buffer, ref offset, ref count);
                }

                while (count > 0)
                {
                    var symbol = DecodeSymbol(reader, trees.Literals);
                    blockDone = symbol == 256;
                    if (blockDone)
                    {
                        break;
                    }

                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count -= 1;
                    }
                    else if (symbol <= 285)
                    {
                        var length = ReadLength(reader, symbol);
                        var distance = ReadDistance(reader, trees.Distances);
                        // A distance must point into bytes already produced and still held in the
                        // window. Otherwise the copy would read stale or never-written window
                        // slots.
                        if (distance <= 0 || distance > window.totalWritten || distance > window.windowSize)
                        {
                            throw new InvalidDataException("Back-reference distance is out of range.");
                        }

                        // Stored in fields rather than locals so that a copy interrupted by a full
                        // buffer can resume on a later Read.
                        copyDistance = distance;
                        pendingLength = length;
                        CopyPending(buffer, ref offset, ref count);
                    }
                }
            }

            readPosition = reader.position;
            return offset - start;
        }

        /// <summary>
        /// Copies the pending back-reference into the buffer and the output window.
        /// </summary>
        /// <param name="buffer">The array that receives the data.</param>
        /// <param name="offset">The position in the buffer; advanced by the copied bytes.</param>
        /// <param name="count">The free space in the buffer; reduced by the copied bytes.</param>
        private void CopyPending(byte[] buffer, ref int offset, ref int count)
        {
            // A match may be longer than the free space in the caller's buffer. The remainder
            // stays in pendingLength and is finished on the next Read before any new symbol is
            // decoded.
            var length = Math.Min(pendingLength, count);
            // When the distance is shorter than the match, the copy overlaps bytes it is itself
            // producing. Only min(length, distance) bytes exist in the window so far, so that
            // chunk is fetched once and repeated below. Each repeat is also written to the window,
            // so the window stays in step with the output.
            var chunk = window.CopyLastBytes(copyDistance, Math.Min(length, copyDistance));
            count -= length;
            pendingLength -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                window.WriteBytes(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            window.WriteBytes(chunk, 0, length);
        }

        /// <summary>
        /// Skips the specified number of decompressed bytes.
        /// </summary>
        /// <param name="count">The number of bytes to skip.</param>
        /// <returns><c>True</c> if all bytes were skipped; otherwise, <c>false</c>.</returns>
        public bool Skip(int count)
        {
            var buffer = new byte[1024];
            int read;
            // Stops early if the data ends. In that case the method returns false because count is
            // still positive.
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }

            return count <= 0;
        }

        /// <summary>
        /// Reads and discards the rest of the decompressed data.
        /// </summary>
        public void Drain()
        {
            var buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Decodes one symbol using the given tree.
        /// </summary>
        private static int DecodeSymbol(BitReader input, HuffmanNode node)
        {
            // Walks the tree one bit at a time, with a 0 bit going to Zero and a 1 bit going to
            // One, until a leaf is reached.
            while (node != null && !node.IsLeaf)
            {
                node = input.ReadBits(1) > 0 ? node.One : node.Zero;
            }

            return node.Symbol;
        }

        /// <summary>
        /// Reads the match length for a length symbol.
        /// </summary>
        private static int ReadLength(BitReader input, int symbol)
        {
            HuffmanTables.GetLengthBase(symbol, out var baseLength, out var extraBits);
            if (extraBits > 0)
            {
                // The extra bits are added to the base, so base 11 with one extra bit 1 gives
                // length 12.
                return baseLength + input.ReadBits(extraBits);
            }

            return baseLength;
        }

        /// <summary>
        /// Reads the match distance using the given distance tree.
        /// </summary>
        private static int ReadDistance(BitReader input, HuffmanNode tree)
        {
            var code = DecodeSymbol(input, tree);
            var baseDistance = HuffmanTables.DistanceBase[code];
            var extraBits = HuffmanTables.DistanceExtraBits[code];
            if (extraBits > 0)
            {
                var extra = input.ReadBits(extraBits);
                return baseDistance + extra;
            }

            return baseDistance;
        }

        /// <summary>
        /// Reads the code tables of a block with dynamic codes.
        /// </summary>
        private void ReadDynamicCodes(BitReader input, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            var literalCount = input.ReadBits(5) + 257;
            var distanceCount = input.ReadBits(5) + 1;
            var codeLengthCount = input.ReadBits(4) + 4;
            var order = HuffmanTables.CodeLengthOrder;
            var codeLengths = new int[19];
            for (var i = 0; i < codeLengthCount; i++)
            {
                // Code-length code lengths arrive in the permuted order of CodeLengthOrder.
                // Entries that are not sent stay zero, which means the symbol is unused.
                codeLengths[order[i]] = input.ReadBits(3);
            }

            var codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CreateCodes(codeLengths));
            // Literal and distance lengths are read as one sequence, so a repeat run may cross
            // from the literal part into the distance part.
            var lengths = ReadCodeLengths(input, codeLengthTree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (var i = 0; i < literalCount; i++)
            {
                literalCodes[i].Length = lengths[i];
            }

            HuffmanTables.AssignCodes(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (var i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].Length = lengths[i + literalCount];
            }

            HuffmanTables.AssignCodes(distanceCodes);
        }

        /// <summary>
        /// Reads the code lengths of the literal and distance tables.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader input, HuffmanNode tree, int count)
        {
            var lengths = new int[count];
            for (var i = 0; i < count; i++)
            {
                var symbol = DecodeSymbol(input, tree);
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    // Symbol 16 repeats the previous length 3 to 6 times, so it cannot come first.
                    // A run may not go past the combined literal and distance count.
                    var repeat = input.ReadBits(2) + 3;
                    if (i == 0 || i + repeat > count)
                    {
                        throw new InvalidDataException("Code length repeat is out of range.");
                    }

                    for (var k = 0; k < repeat; k++)
                    {
                        lengths[i + k] = lengths[i - 1];
                    }

                    // One less than the run, because the for loop adds the final step itself.
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    // Zero runs only skip entries, since a new int array already holds zeros.
                    // Symbol 17 covers 3 to 10 entries and symbol 18 covers 11 to 138.
                    var zeros = input.ReadBits(3) + 3;
                    if (i + zeros > count)
                    {
                        throw new InvalidDataException("Code length repeat is out of range.");
                    }

                    i += zeros - 1;
                }
                else if (symbol == 18)
                {
                    var zeros = input.ReadBits(7) + 11;
                    if (i + zeros > count)
                    {
                        throw new InvalidDataException("Code length repeat is out of range.");
                    }

                    i += zeros - 1;
                }
            }

            return lengths;
        }
    }

    /// <summary>
    /// Reads single bits from the underlying stream.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;

        private int bitIndex;

        private int bitCount;

        private Stream stream;

        internal long position;

        /// <summary>
        /// Initializes a new instance of the <see cref="BitReader" /> class.
        /// </summary>
        /// <param name="input">Underlying stream.</param>
        internal BitReader(Stream input)
        {
            stream = input;
        }

        /// <summary>
        /// Gets bits from the input stream.
        /// </summary>
        /// <param name="count">The number of bits to get.</param>
        /// <returns>The int containing bits from the input stream.</returns>
        internal int ReadBits(int count)
        {
            // position counts bits, not bytes. It advances by the request size even before the
            // bits are fetched.
            position += count;
            var needed = count - (bitCount - bitIndex);
            while (needed > 0)
            {
                // ReadByte returns -1 at end of stream. The checked cast then throws
                // OverflowException, so truncated input fails instead of filling with one-bits.
                // New bytes go above the bits already held, so bits are taken least significant
                // first.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                needed -= 8;
            }

            // Example: with bitIndex 3 and count 4, this takes bits 3 through 6 of the buffer.
            var result = (int)(bitBuffer >> bitIndex) & ((1 << count) - 1);
            bitIndex += count;
            if (bitCount == bitIndex)
            {
                bitCount = bitIndex = 0;
                bitBuffer = 0u;
                return result;
            }

            // Once a whole byte has been consumed, the buffer is shifted down. This keeps the
            // pending bits low enough that adding another byte at bitCount still fits in 32 bits.
            if (bitIndex >= 8)
            {
                bitBuffer >>= bitIndex;
                bitCount -= bitIndex;
                bitIndex = 0;
            }

            return result;
        }

        /// <summary>
        /// Discards the remaining bits of the current byte.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitIndex)
            {
                // Skipped padding bits are still added to position, so it keeps matching the bits
                // taken from the stream.
                position += bitCount - bitIndex;
            }

            bitCount = bitIndex = 0;
            bitBuffer = 0u;
        }

        /// <summary>
        /// Reads bytes directly from the underlying stream.
        /// </summary>
        /// <param name="buffer">The buffer to read into.</param>
        /// <param name="offset">The position in the buffer to begin storing at.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <returns>The number of bytes actually read.</returns>
        internal int ReadBytes(byte[] buffer, int offset, int count)
        {
            var read = stream.Read(buffer, offset, count);
            // The shift by 3 turns the byte count into bits, matching the unit of position. It
            // uses the bytes actually returned, which may be fewer than requested.
            position += read << 3;
            return read;
        }
    }

    /// <summary>
    /// Keeps the most recently produced bytes for back-references.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;

        private int end;

        internal int windowSize;

        internal long totalWritten;

        /// <summary>
        /// Initializes a new instance of the <see cref="OutputWindow" /> class.
        /// </summary>
        /// <param name="size">The size of the window.</param>
        internal OutputWindow(int size)
        {
            windowSize = size;
            buffer = new byte[size];
        }

        /// <summary>
        /// Writes a single byte into the window.
        /// </summary>
        internal void WriteByte(byte value)
        {
            buffer[end++] = value;
            // end always stays below windowSize, so it is the slot for the next byte.
            if (end >= windowSize)
            {
                end = 0;
            }

            totalWritten++;
        }

        /// <summary>
        /// Writes bytes into the window.
        /// </summary>
        /// <param name="data">The array to copy bytes from.</param>
        /// <param name="offset">The index in the array.</param>
        /// <param name="count">The number of bytes to copy.</param>
        internal void WriteBytes(byte[] data, int offset, int count)
        {
            totalWritten += count;
            if (count >= windowSize)
            {
                Array.Copy(data, offset + count - windowSize, buffer, 0, windowSize);
                end = 0;
                return;
            }

            // The write wraps around, with the first part filling to the end of the buffer and the
            // rest starting at index 0.
            if (end + count > windowSize)
            {
                var first = windowSize - end;
                var rest = end + count - windowSize;
                Array.Copy(data, offset, buffer, end, first);
                Array.Copy(data, offset + first, buffer, 0, rest);
                end = rest;
                return;
            }

            Array.Copy(data, offset, buffer, end, count);
            end += count;
            if (end == windowSize)
            {
                end = 0;
            }
        }

        /// <summary>
        /// Copies bytes that were written the given distance back.
        /// </summary>
        /// <param name="distance">How far back the copy starts.</param>
        /// <param name="length">The number of bytes to copy.</param>
        /// <returns>A byte[] instance containing the requested data.</returns>
        internal byte[] CopyLastBytes(int distance, int length)
        {
            var result = new byte[length];
            if (end < distance)
            {
                // The requested bytes start before index 0 and continue from the end of the
                // circular buffer. Example: with end 10 and distance 30, the copy starts at
                // windowSize - 20.
                var wrapped = distance - end;
                if (wrapped >= length)
                {
                    Array.Copy(buffer, windowSize - wrapped, result, 0, length);
                    return result;
                }

                Array.Copy(buffer, windowSize - wrapped, result, 0, wrapped);
                Array.Copy(buffer, 0, result, wrapped, length - wrapped);
                return result;
            }

            Array.Copy(buffer, end - distance, result, 0, length);
            return result;
        }
    }
}
