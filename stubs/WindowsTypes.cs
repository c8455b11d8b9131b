using System.Runtime.InteropServices;

// Stand-ins for the Windows SDK types the module uses, with their 32-bit sizes.
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct tagVARIANT
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct sockaddr_in
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IUnknown
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ISecurityInformation
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
}
