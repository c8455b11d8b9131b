// Stand-in for oleaut32's BSTR and VARIANT calls. A BSTR is a block from @new holding the byte
// length in 4 bytes, then the text and a terminator; its address is that of the text.
unsafe partial class Module
{
    const ushort VT_BSTR = 8;

    public static ushort* SysAllocString(ushort* s)
    {
        if (s == null)
        {
            return null;
        }
        uint len = Module.wcslen(s);
        byte* block = (byte*)Module.@new(len * 2u + 6u);
        if (block == null)
        {
            return null;
        }
        *(uint*)block = len * 2u;
        return Module.wcscpy((ushort*)(block + 4), s);
    }

    public static void SysFreeString(ushort* s)
    {
        if (s != null)
        {
            Module.delete((byte*)s - 4);
        }
    }

    public static void VariantInit(tagVARIANT* v)
    {
        // VT_EMPTY
        *(ushort*)v = 0;
    }

    // The type is the 16 bits at 0; a BSTR's address is the 32 bits at 8.
    public static int VariantCopy(tagVARIANT* dest, tagVARIANT* src)
    {
        if (*(ushort*)dest == VT_BSTR)
        {
            Module.SysFreeString((ushort*)*(uint*)((byte*)dest + 8));
        }
        *dest = *src;
        if (*(ushort*)src == VT_BSTR)
        {
            ushort* str = (ushort*)*(uint*)((byte*)src + 8);
            ushort* copy = Module.SysAllocString(str);
            if (copy == null && str != null)
            {
                // E_OUTOFMEMORY
                *(ushort*)dest = 0;
                return unchecked((int)0x8007000E);
            }
            *(int*)((byte*)dest + 8) = (int)copy;
        }
        return 0;
    }
}
