/*
 * Parses the recovery file: a header ending in a record count, then that many entries. Each entry
 * is a skipped prefix followed by length-prefixed strings around a tick timestamp and an integer.
 */
using System;
using System.IO;
using System.Linq;

internal static class RecordReader
{
	public static DocumentRecord[] ReadRecords(BinaryReader binaryReader)
	{
		binaryReader.ReadUInt32();
		binaryReader.ReadInt64();
		uint count = binaryReader.ReadUInt32();
		// A count of zero gives an empty array; entries are read in sequence.
		return Enumerable.Range(1, (int)count).Select(delegate(int index)
		{
			binaryReader.ReadInt64();
			binaryReader.ReadByte();
			return ReadRecord(binaryReader);
		}).ToArray();
	}

	private static DocumentRecord ReadRecord(BinaryReader reader)
	{
		string title = reader.ReadString();
		string parentPath = reader.ReadString();
		// Raw ticks give a DateTime with unspecified Kind.
		DateTime modificationTime = new DateTime(reader.ReadInt64());
		int processIds = reader.ReadInt32();
		string subPath = reader.ReadString();
		string fileName = reader.ReadString().Trim();
		return new DocumentRecord(title, parentPath, modificationTime, processIds, subPath, fileName);
	}
}
