using System;
using System.IO;
using System.Reflection;

internal class AssemblyResolver
{
    private static Assembly loadedAssembly;
    private static object syncRoot;
    private static int registered;
    private static string[] assemblyNames;
    private static StringDecoder decoder;

    static AssemblyResolver()
    {
        syncRoot = new object();
        decoder = new StringDecoder(DecodeName);
    }

    public static void RegisterResolver()
    {
        if (registered == 0)
        {
            lock (syncRoot)
            {
                if (registered == 0)
                {
                    AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
                    registered = 1;
                }
            }
        }
    }

    public static string DecodeName(int key)
    {
        char[] chars = "".ToCharArray();
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            chars[i] = (char)(chars[i] ^ 129 ^ key);
        }
        return new string(chars);
    }

    public static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
    {
        return FindAssembly(args.Name);
    }

    private static Assembly FindAssembly(string name)
    {
        if (assemblyNames == null)
        {
            lock (syncRoot)
            {
                try
                {
                    if (assemblyNames == null)
                    {
                        Stream stream = typeof(AssemblyResolver).Assembly.GetManifestResourceStream(decoder(98));
                        if (stream != null)
                        {
                            loadedAssembly = LoadAssembly(stream);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        if (assemblyNames == null)
        {
            return null;
        }

        string[] names = assemblyNames;
        for (int i = 0; i < names.Length; i++)
        {
            if (string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase))
            {
                return loadedAssembly;
            }
        }

        return null;
    }

    private static Assembly LoadAssembly(Stream stream)
    {
        BinaryReader reader = new BinaryReader(StreamWrapper.Unpack(stream));

        int count = reader.ReadInt32() ^ 84871176;
        string[] names = new string[count];
        for (int i = 0; i < count; i++)
        {
            string encoded = reader.ReadString();
            char[] chars = new char[encoded.Length];
            for (int j = 0; j < chars.Length; j++)
            {
                chars[j] = (char)(encoded[j] ^ 3684);
            }
            names[i] = new string(chars);
        }
        assemblyNames = names;

        int length = reader.ReadInt32() ^ 1302502006;
        byte[] bytes = new byte[length];
        reader.Read(bytes, 0, length);
        return Assembly.Load(bytes);
    }

    private delegate string StringDecoder(int key);
}
