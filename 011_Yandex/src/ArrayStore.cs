/*
 * Serves int, long, float and double constants by index from four arrays that are read once from
 * an embedded resource. The static getters all reach one singleton. Its constructor gets the
 * resource name through a delegate over DecodeKey and then reads four sections in fixed order.
 * Each section is a masked count followed by that many values. Int and long entries are unmasked
 * with XOR, while float and double entries are read as stored.
 */
using System.IO;
using System.Reflection;

internal class ArrayStore
{
    /// <summary>
    /// An index outside the loaded array throws IndexOutOfRangeException, and the same holds for
    /// the other getters.
    /// </summary>
    public static int GetInt(int index)
    {
        return ArrayTables.Instance.intValues[index];
    }

    public static long GetLong(int index)
    {
        return ArrayTables.Instance.longValues[index];
    }

    public static float GetFloat(int index)
    {
        return ArrayTables.Instance.floatValues[index];
    }

    public static double GetDouble(int index)
    {
        return ArrayTables.Instance.doubleValues[index];
    }

    /// <summary>
    /// Gives the resource name by XORing each character of the literal with 144. Characters are
    /// handled independently, so the loop direction has no effect on the result.
    /// </summary>
    public static string DecodeKey()
    {
        char[] chars = "äúÓÓû".ToCharArray();
        for (int index = chars.Length - 1; index >= 0; index--)
        {
            chars[index] = (char)(chars[index] ^ 144);
        }

        return new string(chars);
    }

    private sealed class ArrayTables
    {
        private static readonly StringProvider provider = new StringProvider(DecodeKey);
        /// <summary>
        /// Declared after provider because static fields initialize in textual order, and the
        /// constructor needs provider already set.
        /// </summary>
        public static readonly ArrayTables Instance = new ArrayTables();

        internal int[] intValues;
        internal long[] longValues;
        internal float[] floatValues;
        internal double[] doubleValues;

        private ArrayTables()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(provider.Invoke());
            this.ReadTables(stream);
        }

        private void ReadTables(Stream stream)
        {
            var reader = new BinaryReader(stream);

            // Each section's count is stored XORed with its own constant. A count of zero or less
            // leaves that array null, so the matching getter would then throw
            // NullReferenceException.
            int count = reader.ReadInt32() ^ 1675692779;
            if (count > 0)
            {
                this.intValues = new int[count];
                // The pre-decrement fills the array from the last index to the first, so the first
                // value in the stream lands at index count-1. For example, a count of 3 writes
                // indexes 2, 1 and 0 in that order.
                while (--count >= 0)
                {
                    this.intValues[count] = reader.ReadInt32() ^ 1661649664;
                }
            }

            count = reader.ReadInt32() ^ 1182214176;
            if (count > 0)
            {
                this.longValues = new long[count];
                while (--count >= 0)
                {
                    this.longValues[count] = reader.ReadInt64() ^ 792936913L;
                }
            }

            count = reader.ReadInt32() ^ 100122210;
            if (count > 0)
            {
                this.floatValues = new float[count];
                while (--count >= 0)
                {
                    this.floatValues[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 643845045;
            if (count > 0)
            {
                this.doubleValues = new double[count];
                while (--count >= 0)
                {
                    this.doubleValues[count] = reader.ReadDouble();
                }
            }
        }
    }

    private delegate string StringProvider();
}
