using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

// Stand-in for advapi32's LookupAccountNameW and CheckTokenMembership: there is no Windows domain
// here. It knows no domain and no group until a caller adds one to Domains or TokenGroups, and
// answers from what was added; an unknown name fails the lookup as Windows does.
unsafe partial class Module
{
    internal static readonly Dictionary<string, SecurityIdentifier> Domains = new Dictionary<string, SecurityIdentifier>(System.StringComparer.OrdinalIgnoreCase);
    internal static readonly List<SecurityIdentifier> TokenGroups = new List<SecurityIdentifier>();

    public static int LookupAccountNameW(ushort* lpSystemName, ushort* lpAccountName, void* Sid, uint* cbSid, ushort* ReferencedDomainName, uint* cchReferencedDomainName, int* peUse)
    {
        SecurityIdentifier sid;
        string name = new string((char*)lpAccountName);
        if (!Domains.TryGetValue(name, out sid))
        {
            return 0;
        }
        if (*cbSid < (uint)sid.BinaryLength || *cchReferencedDomainName <= (uint)name.Length)
        {
            // ERROR_INSUFFICIENT_BUFFER: the sizes needed are handed back.
            *cbSid = (uint)sid.BinaryLength;
            *cchReferencedDomainName = (uint)name.Length + 1u;
            return 0;
        }
        byte[] bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);
        Marshal.Copy(bytes, 0, (System.IntPtr)Sid, bytes.Length);
        *cbSid = (uint)bytes.Length;
        fixed (char* domain = name)
        {
            Module.wcscpy(ReferencedDomainName, (ushort*)domain);
        }
        *cchReferencedDomainName = (uint)name.Length;
        // SidTypeDomain
        *peUse = 3;
        return 1;
    }

    public static int CheckTokenMembership(void* TokenHandle, void* SidToCheck, int* IsMember)
    {
        *IsMember = TokenGroups.Contains(new SecurityIdentifier((System.IntPtr)SidToCheck)) ? 1 : 0;
        return 1;
    }
}
