using System;
using System.IO;

// The Huffman tables and builders of InflateHelper.cs and the stream unpacker of ResourceLookup.cs
// and AssemblyResolver.cs. The hidden resources are not unpacked in this build: every table,
// builder and the unpacker throw NotSupportedException.
internal sealed class HuffmanNode
{
	public bool IsLeaf;
	public HuffmanNode Left;
	public HuffmanNode Right;
	public int Value;
}

internal sealed class HuffmanTrees
{
	public HuffmanNode Literals;
	public HuffmanNode Distances;
}

/// <summary>
/// Start position paired with a depth, which holds the code length.
/// </summary>
internal struct HuffmanCode
{
	/// <summary>
	/// Fields are mutable; assigning a HuffmanCode copies both, and default is zero.
	/// </summary>
	public int Start;

	public int Depth;
}

internal static class DeflateTables
{
	public static HuffmanTrees FixedTrees => throw new NotSupportedException();
	public static int[] DistanceBase => throw new NotSupportedException();
	public static int[] DistanceExtraBits => throw new NotSupportedException();
	public static int[] CodeLengthOrder => throw new NotSupportedException();

	public static HuffmanTrees CreateTrees(HuffmanCode[] literals, HuffmanCode[] distances) => throw new NotSupportedException();
	public static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw new NotSupportedException();
	public static HuffmanCode[] FromLengths(int[] lengths) => throw new NotSupportedException();
	public static HuffmanNode BuildTree(HuffmanCode[] codes) => throw new NotSupportedException();
	public static void AssignCodes(HuffmanCode[] codes) => throw new NotSupportedException();
}

internal static class StreamWrapper
{
	public static MemoryStream Unpack(Stream stream) => throw new NotSupportedException("The hidden resource is not unpacked in this build.");
}
