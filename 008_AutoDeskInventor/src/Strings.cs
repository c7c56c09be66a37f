/*
 * Returns strings by integer id from a table read out of an embedded resource on first use. The
 * nested table's static constructor sets the decoder and then builds the single instance, which
 * unpacks the resource and keys each string by its transformed stream offset.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class Strings
{
	private delegate string StringDecoder(int key);

	private sealed class StringTable
	{
		private static readonly StringDecoder Decoder;

		public static readonly StringTable Instance;

		private Dictionary<int, string> _strings;

		static StringTable()
		{
			Decoder = DecodeString;
			Instance = new StringTable();
		}

		private StringTable()
		{
			// Opens the resource named by Decoder(0) and unpacks the stream with StreamWrapper.Unpack
			// before reading entries.
			Stream stream = StreamWrapper.Unpack(Assembly.GetExecutingAssembly().GetManifestResourceStream(Decoder(0)));
			BinaryReader binaryReader = new BinaryReader(stream);
			_strings = new Dictionary<int, string>();
			long length = stream.Length;
			while (stream.Position < length)
			{
				// Position is read before ReadString advances it; a string at offset 0 gets key (0
				// + 63) ^ 8460 = 8499, and distinct offsets always give distinct keys.
				_strings.Add(((int)stream.Position + 63) ^ 8460, binaryReader.ReadString());
			}
		}

		public string Get(int id)
		{
			// An id with no entry throws KeyNotFoundException.
			return _strings[id];
		}
	}

	public static string Lookup(int id)
	{
		return StringTable.Instance.Get(id);
	}

	public static string DecodeString(int key)
	{
		char[] chars = "(>$3".ToCharArray();
		for (int index = chars.Length - 1; index >= 0; index--)
		{
			chars[index] = (char)(chars[index] ^ 114 ^ key);
		}
		return new string(chars);
	}
}
