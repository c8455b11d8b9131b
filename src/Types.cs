using System.Runtime.InteropServices;

// The module's own native types, with the sizes of the 32-bit build; the code reads their fields
// at fixed offsets.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct _bstr_t
{
    // Wide string at 0, cached narrow copy at 4, reference count at 8.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Data_t
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _variant_t
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct icmphdr
{
}

// A field at 4 and the window handle at 16.
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct SPLASH
{
}
