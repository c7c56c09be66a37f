using System;
using System.IO;
using System.Linq;

internal static class RecordReader
{
	public static DocumentRecord[] ReadRecords(BinaryReader binaryReader)
	{
		// Header fields are read only to advance the stream; their values are unused.
		binaryReader.ReadUInt32();
		binaryReader.ReadInt64();
		uint num = binaryReader.ReadUInt32();
		// A count of zero yields an empty array; each entry starts with skipped eight-byte and
		// one-byte fields.
		return Enumerable.Range(1, (int)num).Select(delegate(int index)
		{
			binaryReader.ReadInt64();
			binaryReader.ReadByte();
			return ReadRecord(binaryReader);
		}).ToArray();
	}

	private static DocumentRecord ReadRecord(BinaryReader x)
	{
		// Strings are length-prefixed and decoded as UTF-16, matching the Unicode reader.
		string obj = x.ReadString();
		string parentPath = x.ReadString();
		DateTime modificationTime = new DateTime(x.ReadInt64());
		int index = x.ReadInt32();
		string subPath = x.ReadString();
		string fileName = x.ReadString().Trim();
		return new DocumentRecord(obj, parentPath, modificationTime, index, subPath, fileName);
	}
}
