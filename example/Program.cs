using System;

// Splits a line on commas, prints its fields, the value of a key among them, and the first
// field's bytes in hex: Example.exe LINE KEY
unsafe class Program
{
    static void Main(string[] args)
    {
        char[] line = (args[0] + "\0").ToCharArray();
        ushort** fields = stackalloc ushort*[line.Length + 1];
        string[] values;
        fixed (char* text = line)
        {
            values = new string[Module.Split((ushort*)text, fields, ',')];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new string((char*)fields[i]);
                Console.WriteLine("{0}: {1}", i + 1, values[i]);
            }
        }
        Console.WriteLine("{0} = {1}", args[1], Module.GetValueOfKey(values, args[1]));
        sbyte* hex = stackalloc sbyte[values[0].Length * 2 + 1];
        fixed (char* field = values[0])
        {
            sbyte* bytes = stackalloc sbyte[values[0].Length + 1];
            Module.ConvertTCharToChar((ushort*)field, bytes);
            Module.ConvertBytesToHexStr(bytes, values[0].Length, hex);
        }
        Console.WriteLine("hex of field 1: {0}", new string(hex));
    }
}
