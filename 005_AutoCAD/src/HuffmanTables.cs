using System;

// The Huffman tables and builders of Inflater.cs. The hidden resources are not unpacked in this
// build: every table and builder throws NotSupportedException.
internal sealed class HuffmanNode
{
    public bool IsLeaf;
    public HuffmanNode One;
    public HuffmanNode Zero;
    public int Symbol;
}

internal struct HuffmanCode
{
    public int Length;
}

internal sealed class HuffmanTreeSet
{
    /// <summary>
    /// A set holds two trees, one for literals and one for distances.
    /// </summary>
    public HuffmanNode Literals;
    public HuffmanNode Distances;
}

internal static class HuffmanTables
{
    /// <summary>
    /// These are properties, not fields, so the exception comes on each read, not when the type is
    /// first used.
    /// </summary>
    public static HuffmanTreeSet FixedTrees => throw new NotSupportedException();
    public static int[] DistanceBase => throw new NotSupportedException();
    public static int[] DistanceExtraBits => throw new NotSupportedException();
    public static int[] CodeLengthOrder => throw new NotSupportedException();

    /// <summary>
    /// Each builder throws before looking at its arguments, so null or empty input gives the same
    /// NotSupportedException.
    /// </summary>
    public static HuffmanTreeSet CreateTrees(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes) => throw new NotSupportedException();
    public static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw new NotSupportedException();
    public static HuffmanCode[] CreateCodes(int[] lengths) => throw new NotSupportedException();
    public static HuffmanNode BuildTree(HuffmanCode[] codes) => throw new NotSupportedException();
    public static void AssignCodes(HuffmanCode[] codes) => throw new NotSupportedException();
}
