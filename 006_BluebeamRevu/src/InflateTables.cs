using System;

// The Huffman tables and builders of Inflater.cs. The hidden resources are not unpacked in this
// build: every table and builder throws NotSupportedException.
internal sealed class HuffmanNode
{
    public bool IsLeaf;
    public HuffmanNode One;
    public HuffmanNode Zero;
    public int Value;
}

internal struct HuffmanEntry
{
    public int Length;
}

internal sealed class HuffmanTable
{
    /// <summary>
    /// One tree for literals and one for distances.
    /// </summary>
    public HuffmanNode LiteralTree;
    public HuffmanNode DistanceTree;
}

internal static class InflateTables
{
    /// <summary>
    /// As properties these throw on every read; merely referring to the class does not throw.
    /// </summary>
    public static HuffmanTable FixedTable => throw new NotSupportedException();
    public static int[] DistanceBase => throw new NotSupportedException();
    public static int[] DistanceExtraBits => throw new NotSupportedException();
    public static int[] CodeLengthOrder => throw new NotSupportedException();

    /// <summary>
    /// Arguments are never examined: any input, null included, ends in NotSupportedException.
    /// </summary>
    public static HuffmanTable BuildTable(HuffmanEntry[] literals, HuffmanEntry[] distances) => throw new NotSupportedException();
    public static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw new NotSupportedException();
    public static HuffmanEntry[] CreateEntries(int[] lengths) => throw new NotSupportedException();
    public static HuffmanNode BuildTree(HuffmanEntry[] entries) => throw new NotSupportedException();
    public static void AssignCodes(HuffmanEntry[] entries) => throw new NotSupportedException();
}
