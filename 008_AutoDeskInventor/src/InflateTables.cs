using System;
using System.IO;

// The Huffman tables and builders of Inflater.cs and the stream unpacker of Strings.cs. The hidden
// string resource is not unpacked in this build: every table, builder and the unpacker throw
// NotSupportedException.
internal sealed class HuffmanNode
{
    public bool IsLeaf;
    public HuffmanNode One;
    public HuffmanNode Zero;
    public int Value;
}

internal struct LengthEntry
{
    public int Length;
}

internal sealed class TableDefinition
{
    public HuffmanNode LiteralTree;
    public HuffmanNode DistanceTree;
}

internal static class InflateTables
{
    public static TableDefinition FixedTable => throw new NotSupportedException();
    public static int[] DistanceBase => throw new NotSupportedException();
    public static int[] DistanceExtraBits => throw new NotSupportedException();
    public static int[] CodeLengthOrder => throw new NotSupportedException();

    public static TableDefinition BuildTable(LengthEntry[] literals, LengthEntry[] distances) => throw new NotSupportedException();
    public static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw new NotSupportedException();
    public static LengthEntry[] CreateEntries(int[] lengths) => throw new NotSupportedException();
    public static HuffmanNode BuildTree(LengthEntry[] entries) => throw new NotSupportedException();
    public static void AssignCodes(LengthEntry[] entries) => throw new NotSupportedException();
}

internal static class StreamWrapper
{
    public static Stream Unpack(Stream stream) => throw new NotSupportedException("The hidden string resource is not unpacked in this build.");
}
