using System.Runtime.InteropServices;

// Stand-in for the compiler's COM support library: narrow and wide string conversions in the
// ANSI code page, and the error call that raises a failed HRESULT.
unsafe partial class Module
{
    public static ushort* ConvertStringToBSTR(sbyte* s)
    {
        if (s == null)
        {
            return null;
        }
        fixed (char* str = new string(s))
        {
            return Module.SysAllocString((ushort*)str);
        }
    }

    public static sbyte* ConvertBSTRToString(ushort* s)
    {
        if (s == null)
        {
            return null;
        }
        byte[] bytes = System.Text.Encoding.Default.GetBytes(new string((char*)s));
        sbyte* result = (sbyte*)Module.@new((uint)bytes.Length + 1u);
        Marshal.Copy(bytes, 0, (System.IntPtr)result, bytes.Length);
        result[bytes.Length] = 0;
        return result;
    }

    public static void _com_issue_error(int hr)
    {
        throw new COMException(null, hr);
    }
}
