/*
 * Looks up strings by integer key from a table read once from an embedded resource. The resource
 * name comes from DecodeChars called with key 0. The table holds each length-prefixed string in
 * the stream, keyed by its byte offset plus 96, XORed with a constant.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
    public static string GetString(int key)
    {
        return ResourceTable.Instance.Lookup(key);
    }

    public static string DecodeChars(int key)
    {
        char[] chars = "ÔËôÞ".ToCharArray();
        for (int index = chars.Length - 1; index >= 0; index--)
        {
            // Each character is XORed with 159 and then with key, so key 0 leaves only the 159
            // mask.
            chars[index] = (char)(chars[index] ^ 159 ^ key);
        }

        return new string(chars);
    }

    private sealed class ResourceTable
    {
        private static readonly StringDecoder decoder = new StringDecoder(DecodeChars);
        public static readonly ResourceTable Instance = new ResourceTable();

        private readonly Dictionary<int, string> strings;

        private ResourceTable()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder.Invoke(0));
            var reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            long length = stream.Length;
            while (stream.Position < length)
            {
                // The key is computed before the read, so it reflects the string's starting
                // offset. For example, the first string gets (0 + 96) ^ 32961. Offsets strictly
                // increase and XOR with a constant keeps them distinct, so Add never sees a
                // duplicate key.
                strings.Add(((int)stream.Position + 96) ^ 32961, reader.ReadString());
            }
        }

        public string Lookup(int key)
        {
            // A key with no entry throws KeyNotFoundException.
            return strings[key];
        }
    }

    private delegate string StringDecoder(int key);
}
