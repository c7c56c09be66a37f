using System;
using System.IO;
using System.Reflection;

internal class ResourceLookup
{
    public static int GetIntValue(int index)
    {
        return ResourceTables.Instance.Ints[index];
    }

    public static long GetLongValue(int index)
    {
        return ResourceTables.Instance.Longs[index];
    }

    public static float GetFloatValue(int index)
    {
        return ResourceTables.Instance.Floats[index];
    }

    public static double GetDoubleValue(int index)
    {
        return ResourceTables.Instance.Doubles[index];
    }

    public static Array DeserializeArray(byte[] data)
    {
        using (MemoryStream stream = StreamWrapper.Unpack(new MemoryStream(data)))
        {
            return ResourceTables.ReadArray(stream);
        }
    }

    public static string DecodeLiteral()
    {
        char[] chars = "éÇáþ".ToCharArray();
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            chars[i] = (char)(chars[i] ^ 147);
        }
        return new string(chars);
    }

    private sealed class ResourceTables
    {
        private static readonly ResourceNameProvider nameProvider;
        public static readonly ResourceTables Instance;

        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;

        static ResourceTables()
        {
            nameProvider = new ResourceNameProvider(DecodeLiteral);
            Instance = new ResourceTables();
        }

        private ResourceTables()
        {
            Stream stream = StreamWrapper.Unpack(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameProvider()));
            Load(stream);
        }

        private void Load(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            int count = reader.ReadInt32() ^ 0x7CC2E554;
            if (count > 0)
            {
                Ints = new int[count];
                while (--count >= 0)
                {
                    Ints[count] = reader.ReadInt32() ^ 601152656;
                }
            }

            count = reader.ReadInt32() ^ 1933951737;
            if (count > 0)
            {
                Longs = new long[count];
                while (--count >= 0)
                {
                    Longs[count] = reader.ReadInt64() ^ 0x4E33309E;
                }
            }

            count = reader.ReadInt32() ^ 2132393322;
            if (count > 0)
            {
                Floats = new float[count];
                while (--count >= 0)
                {
                    Floats[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 1754192655;
            if (count > 0)
            {
                Doubles = new double[count];
                while (--count >= 0)
                {
                    Doubles[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            string typeName = reader.ReadString();
            int count = reader.ReadInt32() ^ 649563666;
            byte kind = reader.ReadByte();
            Type elementType = Type.GetType(typeName, true);

            if (kind == 1)
            {
                byte[] bytes = new byte[count];
                reader.Read(bytes, 0, count);
                return bytes;
            }

            if (kind == 2)
            {
                return reader.ReadChars(count);
            }

            Array array = Array.CreateInstance(elementType, count);
            FillArray(kind, array, count, reader);
            return array;
        }

        private static void FillArray(byte kind, Array array, int count, BinaryReader reader)
        {
            for (int i = 0; i < count; i++)
            {
                object value;
                switch (kind)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                array.SetValue(value, i);
            }
        }
    }

    private delegate string ResourceNameProvider();
}
