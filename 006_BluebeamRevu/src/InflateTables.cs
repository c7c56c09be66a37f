using System;

// Declarations that Inflater.cs needs to compile. Per the project's rule on hidden resources,
// nothing here decodes: every table and builder throws NotSupportedException.
internal sealed class HuffmanNode
{
    public bool a;
    public HuffmanNode b;
    public HuffmanNode i;
    public int d;
}

internal struct HuffmanEntry
{
    public int d;
}

internal sealed class HuffmanTable
{
    public HuffmanNode a;
    public HuffmanNode d;
}

internal static class InflateTables
{
    public static HuffmanTable l => throw new NotSupportedException();
    public static int[] fx => throw new NotSupportedException();
    public static int[] h => throw new NotSupportedException();
    public static int[] m => throw new NotSupportedException();

    public static HuffmanTable ae(HuffmanEntry[] literals, HuffmanEntry[] distances) => throw new NotSupportedException();
    public static void ah(int symbol, out int baseLength, out int extraBits) => throw new NotSupportedException();
    public static HuffmanEntry[] ac(int[] lengths) => throw new NotSupportedException();
    public static HuffmanNode af(HuffmanEntry[] entries) => throw new NotSupportedException();
    public static void ad(HuffmanEntry[] entries) => throw new NotSupportedException();
}
