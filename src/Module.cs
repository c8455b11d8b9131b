/*
 * Helpers for native interop that keep pointers as 32-bit integers. They cover a reference-counted
 * string wrapper, text and hex conversions, a quote-aware splitter, AES encryption of text, a
 * domain-admin membership test and ICMP helpers. Each wrapper's 12-byte data block holds a wide
 * string pointer at offset 0, a narrow copy built on demand at offset 4 and a share count at
 * offset 8. The _bstr_t functions share a block by raising that count, and ReleaseBstrData frees
 * both strings and the block when the count reaches zero. COM-style failures are passed to
 * _com_issue_error, and the four static path buffers hold text only after SetupAppDataInUtil
 * copies it in.
 */
using System;
using System.Runtime.InteropServices;

unsafe partial class Module
{
    #region Function __stdcall
    public static void CheckError(int hr)
    {
        // Only negative values are failures, so success codes above zero such as 1 pass without
        // raising an error.
        if (hr < 0)
        {
            Module._com_issue_error(hr);
        }
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* InitBstr(_bstr_t* target, _bstr_t* s)
    {
        int data;
        // The target takes the same block pointer rather than a copy, so both wrappers share one
        // string and the count at offset 8 grows by one; a null block is copied as null with no
        // count change.
        data = *(int*)(s + 0);
        *(int*)(target) = data;
        if ((data != 0))
        {
            Module.InterlockedIncrement((int*)(data + 8));
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    public static unsafe void AddRefBstr(_bstr_t* s)
    {
        uint data;
        data = (uint)(*(int*)(s + 0));
        // This adds one share to the wrapper's block, if it has one; the share must later be
        // dropped through ReleaseBstrData or one of the functions that call it.
        if ((data != 0))
        {
            Module.InterlockedIncrement((int*)(data + 8));
        }
    }
    #endregion

    #region Function __stdcall
    public static unsafe uint AddRefBstrData(_bstr_t.Data_t* s)
    {
        _bstr_t.Data_t* refCount;
        // The count lives 8 bytes into the block; the value returned is read after the increment,
        // so a count of 1 is returned as 2.
        refCount = (_bstr_t.Data_t*)((byte*)s + 8);
        Module.InterlockedIncrement((int*)(refCount));
        return (uint)(*(int*)(refCount));
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _variant_t* InitVariant(_variant_t* s, _variant_t* varSrc)
    {
        // VariantInit marks the destination as empty so that VariantCopy, which clears its
        // destination first, does not try to free whatever bytes were there before.
        Module.VariantInit((tagVARIANT*)(s));
        int result;
        result = Module.VariantCopy((tagVARIANT*)(s), (tagVARIANT*)(varSrc));
        if (result < 0)
        {
            Module._com_issue_error(result);
        }
        return s;
    }
    #endregion

    #region Function __stdcall
    public static unsafe void* DomainAdminSid(ushort* domain)
    {
        // The SID buffer is 68 bytes and the domain-name buffer 260 characters; if the lookup
        // needs more room it fails and null is returned.
        byte* domainSid = stackalloc byte[68];
        ushort* refDomain = stackalloc ushort[260];
        uint sidLen;
        uint refLen;
        int use;
        System.Security.Principal.SecurityIdentifier admins;
        byte[] adminSid;
        void* result;
        sidLen = 68u;
        refLen = 260u;
        // A null system name lets the local machine resolve the domain name to its SID.
        if ((Module.LookupAccountNameW(null, domain, domainSid, &sidLen, refDomain, &refLen, &use) == 0))
        {
            return null;
        }
        // The Domain Admins group is the domain's SID with the relative id 512 appended.
        admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AccountDomainAdminsSid, new System.Security.Principal.SecurityIdentifier((IntPtr)domainSid));
        adminSid = new byte[admins.BinaryLength];
        admins.GetBinaryForm(adminSid, 0);
        // The binary SID is copied into native memory from @new, which the caller then owns.
        result = Module.@new((uint)adminSid.Length);
        Marshal.Copy(adminSid, 0, (IntPtr)result, adminSid.Length);
        return result;
    }
    #endregion

    #region Function __stdcall
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool MemberOfGroup(void* sid)
    {
        int isMember;
        // A null token handle checks the calling thread's own token.
        if ((Module.CheckTokenMembership(null, sid, &isMember) == 0))
        {
            return false;
        }
        // A failed call reads as not a member; a successful one reports whether the SID is among
        // the token's enabled groups.
        return (isMember != 0);
    }
    #endregion

    #region Function __stdcall
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool IsDomainAdmin(ushort* domain)
    {
        void* data;
        // Failure to resolve the domain and lack of membership both give false, so callers cannot
        // tell them apart.
        data = Module.DomainAdminSid(domain);
        if ((data == null))
        {
            return false;
        }
        return Module.MemberOfGroup(data);
    }
    #endregion

    #region Function __stdcall
    public static unsafe int IsEqualGUID(_GUID* guidOne, _GUID* guidOther)
    {
        // All 16 bytes are compared raw, and the result is 1 or 0 as an int rather than a bool.
        return ((Module.memcmp(guidOne, guidOther, 16u) == 0) ? 1 : 0);
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe ISecurityInformation* AsISecurityInformation(ISecurityInformation* s)
    {
        // Returns the same pointer with no reference count change.
        return s;
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe IUnknown* AsIUnknown(IUnknown* s)
    {
        return s;
    }
    #endregion

    // MAX_PATH wide characters each.
    public static unsafe ushort* SELDATEC_APPNAME = (ushort*)Marshal.AllocHGlobal(260 * 2);
    public static unsafe ushort* SELDATEC_SW_REG_ROOT = (ushort*)Marshal.AllocHGlobal(260 * 2);
    public static unsafe ushort* SELDATEC_SW_REG_ROOT_HDN = (ushort*)Marshal.AllocHGlobal(260 * 2);
    public static unsafe ushort* SELDATEC_SW_REG_ROOT_HDN_PREVISTA = (ushort*)Marshal.AllocHGlobal(260 * 2);

    #region Function __stdcall
    public static unsafe void SetupAppDataInUtil(ushort* appName, ushort* regRoot, ushort* regRootHdn, ushort* regRootHdnPreVista)
    {
        // wcscpy copies without a bound, so each source must fit in 259 characters plus its
        // terminator to stay inside its 260-character buffer.
        Module.wcscpy(SELDATEC_APPNAME, (ushort*)(appName));
        Module.wcscpy(SELDATEC_SW_REG_ROOT, (ushort*)(regRoot));
        Module.wcscpy(SELDATEC_SW_REG_ROOT_HDN, (ushort*)(regRootHdn));
        Module.wcscpy(SELDATEC_SW_REG_ROOT_HDN_PREVISTA, (ushort*)(regRootHdnPreVista));
    }
    #endregion

    #region Function __stdcall
    /// <summary>
    /// The body is empty, so calls have no effect.
    /// </summary>
    public static unsafe void DisplayDebugMsg(ushort* func, ushort* msg)
    {
    }
    #endregion

    #region Function __stdcall
    public static unsafe void ConvertToUpper(ushort* src, ushort* dst, int len)
    {
        if ((0 < len))
        {
            ushort* dstPtr;
            uint remaining;
            long offset;
            dstPtr = dst;
            remaining = (uint)(len);
            // The byte distance between the buffers lets one pointer walk dst while reading the
            // matching src character, so dst[i] = toupper(src[i]) for each i below len; with src
            // equal to dst the change is made in place.
            offset = (byte*)src - (byte*)dst;
            do
            {
                *dstPtr = (ushort)(unchecked(Module.toupper((int)(*(ushort*)((byte*)dstPtr + offset)))));
                dstPtr = dstPtr + 1;
                remaining = remaining - 1u;
            }
            while ((0 < remaining));
        }
    }
    #endregion

    #region Function __stdcall
    public static unsafe ushort* ConvertCharToTChar(sbyte* src, ushort* dstGvn)
    {
        sbyte ch;
        ushort* dst;
        dst = dstGvn;
        // A null source yields an empty string instead of a read through null.
        if ((src == null))
        {
            *dstGvn = unchecked((ushort)0);
        }
        else
        {
            ch = *src;
            if ((ch != 0))
            {
                do
                {
                    *dst = ((ushort)ch);
                    src = src + 1;
                    dst = dst + 1;
                    ch = *src;
                }
                while ((ch != 0));
            }
            *dst = 0;
        }
        return dstGvn;
    }
    #endregion

    #region Function __stdcall
    public static unsafe sbyte* ConvertTCharToChar(ushort* src, sbyte* dstGvn)
    {
        ushort ch;
        sbyte* dst;
        dst = dstGvn;
        ch = *src;
        if ((ch != 0))
        {
            do
            {
                *dst = unchecked((sbyte)ch);
                src = src + 1;
                dst = dst + 1;
                ch = *src;
            }
            while ((ch != 0));
        }
        *dst = unchecked((sbyte)0);
        return dstGvn;
    }
    #endregion

    #region Function __stdcall
    public static int getDecimalValForHexChar(int hexChar)
    {
        int upper;
        int value;
        // Upper-casing lets 'a' to 'f' share the letter path: 'b' becomes 'B' (66), and 66-55
        // gives 11, while '7' (55) minus 48 gives 7; characters outside 0-9 and A-F give values
        // outside 0 to 15, for example 'G' gives 16.
        upper = Module.toupper(hexChar);
        if ((0 != Module.isdigit(upper)))
        {
            value = upper - 48;
        }
        else
        {
            value = upper - 55;
        }
        return value;
    }
    #endregion

    #region Function __stdcall
    public static unsafe int ConvertBytesToHexStr(sbyte* pBytes, int len, sbyte* pHexStr)
    {
        sbyte* dst;
        int i;
        dst = pHexStr;
        i = 0;
        if ((i < len))
        {
            do
            {
                byte nibble;
                byte value;
                value = (byte)pBytes[i];
                // The high nibble is written first as an upper-case digit, so 0x3C gives '3'
                // (3+48) and then 'C' (12+55).
                nibble = ((byte)(value >> 4));
                if ((nibble < 10u))
                {
                    *dst = unchecked((sbyte)(nibble + 48u));
                }
                else
                {
                    *dst = unchecked((sbyte)(nibble + 55u));
                }
                nibble = ((byte)(value & 15u));
                dst = dst + 1;
                if ((nibble < 10u))
                {
                    *dst = unchecked((sbyte)(nibble + 48u));
                }
                else
                {
                    *dst = unchecked((sbyte)(nibble + 55u));
                }
                dst = dst + 1;
                i = i + 1;
            }
            while ((i < len));
        }
        *dst = unchecked((sbyte)0);
        // The count excludes the terminator; pHexStr needs 2*len+1 bytes, and a len of zero writes
        // only the terminator and returns 0.
        return len << 1;
    }
    #endregion

    #region Function __stdcall
    public static unsafe int ConvertHexStrToBytes(sbyte* pHexStr, int len, sbyte* pBytes)
    {
        int i;
        int ch;
        int high;
        int count;
        i = 0;
        // Characters are read in pairs, so an odd trailing character is ignored; a len of 5
        // converts 2 bytes.
        count = len / 2;
        if ((i < count))
        {
            do
            {
                // Each pair is decoded the same way as getDecimalValForHexChar, so "4A" gives
                // 4*16+10 = 74.
                ch = Module.toupper(pHexStr[i * 2]);
                if ((0 != Module.isdigit(ch)))
                {
                    high = ch - 48;
                }
                else
                {
                    high = ch - 55;
                }
                ch = Module.toupper(pHexStr[i * 2 + 1]);
                if ((0 != Module.isdigit(ch)))
                {
                    ch = ch - 48;
                }
                else
                {
                    ch = ch - 55;
                }
                unchecked
                {
                    pBytes[i] = (sbyte)(high * 16 + ch);
                }
                i = i + 1;
            }
            while ((i < count));
        }
        pBytes[i] = unchecked((sbyte)0);
        // The returned count excludes the terminator; pBytes needs len/2+1 bytes.
        return count;
    }
    #endregion

    #region Function __stdcall
    public static unsafe void StripHiphens(ushort* src, ushort* dst)
    {
        ushort* srcPtr;
        ushort* dstPtr;
        srcPtr = src;
        dstPtr = dst;
        // Every character except '-' (45) is copied, so "12-34-5" becomes "12345"; the write
        // pointer never passes the read pointer, so src and dst may be the same buffer.
        if ((src[0] != 0))
        {
            do
            {
                ushort ch;
                ch = srcPtr[0];
                if ((ch != 45))
                {
                    dstPtr[0] = ch;
                    dstPtr = dstPtr + 1;
                    srcPtr = srcPtr + 1;
                }
                else
                {
                    srcPtr = srcPtr + 1;
                }
            }
            while ((srcPtr[0] != 0));
        }
        *dstPtr = unchecked((ushort)0);
    }
    #endregion

    #region Function __stdcall
    public static unsafe int Split(ushort* line, ushort** fields, ushort delim)
    {
        ushort** start;
        ushort* dstPtr;
        ushort* srcPtr;
        bool inField;
        bool terminated;
        // The line is rewritten in place. Field text is compacted toward the front, each field is
        // ended by a zero, and fields receives a pointer to each field start followed by a null
        // entry, so it needs room for the count plus one.
        start = fields;
        dstPtr = line;
        srcPtr = line;
        inField = false;
        terminated = false;
        if ((line[0] != 0))
        {
            do
            {
                ushort ch;
                ch = srcPtr[0];
                // A delimiter ends the current field; met outside a field, it first records an
                // empty field, so "a,,b" yields "a", "" and "b".
                if ((ch == delim))
                {
                    if (!inField)
                    {
                        *fields = dstPtr;
                        fields = fields + 1;
                    }
                    *dstPtr = unchecked((ushort)0);
                    dstPtr = dstPtr + 1;
                    inField = false;
                }
                else
                {
                    if (ch != 34)
                    {
                        if (!inField)
                        {
                            *fields = dstPtr;
                            fields = fields + 1;
                            inField = true;
                        }
                        *dstPtr = *srcPtr;
                        dstPtr = dstPtr + 1;
                    }
                    else
                    {
                        // A double quote (34) starts a quoted run that is copied up to the next
                        // quote, with delimiters kept and both quotes dropped, so a,"b,c" yields
                        // "a" and "b,c".
                        srcPtr = srcPtr + 1;
                        ch = srcPtr[0];
                        while ((ch != 34))
                        {
                            if ((ch == 0))
                            {
                                // A line that ends inside quotes stops here, and no trailing empty
                                // field is added after it; a lone quote therefore yields no
                                // fields.
                                terminated = true;
                                break;
                            }
                            if (!inField)
                            {
                                *fields = dstPtr;
                                fields = fields + 1;
                                inField = true;
                            }
                            *dstPtr = *srcPtr;
                            dstPtr = dstPtr + 1;
                            srcPtr = srcPtr + 1;
                            ch = srcPtr[0];
                        }
                        if (terminated)
                        {
                            break;
                        }
                    }
                }
                srcPtr = srcPtr + 1;
            }
            while ((srcPtr[0] != 0));
        }
        // A line ending in a delimiter, or an empty line, gets one last empty field, so "a,"
        // yields "a" and "", and "" yields one empty field.
        if (!terminated && !inField)
        {
            *fields = dstPtr;
            fields = fields + 1;
        }
        *fields = null;
        *dstPtr = unchecked((ushort)0);
        // The return value is the number of pointers stored before the null entry.
        return (int)(fields - start);
    }
    #endregion

    #region Function __stdcall
    public static unsafe void EncryptText(sbyte* pPwd, ushort* txt, sbyte* pEncTxt, int* lenEncTxt)
    {
        int byteLen;
        // The length is in bytes, two per character, and excludes the terminator, so "abc"
        // encrypts 6 bytes.
        byteLen = ((int)Module.wcslen(txt)) << 1;
        Module.EncryptBytes(pPwd, txt, byteLen, pEncTxt, lenEncTxt);
    }
    #endregion

    #region Function __stdcall
    public static unsafe void EncryptBytes(sbyte* pPwd, void* data, int len, void* pEnc, int* lenEnc)
    {
        int pwdLen;
        byte[] pwd;
        byte[] plain;
        byte[] encrypted;
        pwdLen = 0;
        // The password is a narrow string read up to its zero terminator, and all of its bytes are
        // hashed.
        while ((pPwd[pwdLen] != 0))
        {
            pwdLen = pwdLen + 1;
        }
        pwd = new byte[pwdLen];
        Marshal.Copy((IntPtr)pPwd, pwd, 0, pwdLen);
        plain = new byte[len];
        Marshal.Copy((IntPtr)data, plain, 0, len);
        // The key is the SHA-256 hash of the narrow password; AES-CBC with a zero IV and PKCS7
        // padding, so the same password and text give the same bytes.
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
        {
            aes.Key = sha.ComputeHash(pwd);
            aes.IV = new byte[16];
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            // PKCS7 always adds padding, so the output is the input length rounded up to the next
            // multiple of 16: 6 bytes give 16 and 16 bytes give 32. pEnc must hold that many
            // bytes, and the caller learns the length through lenEnc.
            encrypted = aes.CreateEncryptor().TransformFinalBlock(plain, 0, len);
        }
        Marshal.Copy(encrypted, 0, (IntPtr)pEnc, encrypted.Length);
        *lenEnc = encrypted.Length;
    }
    #endregion

    #region Function __stdcall
    public static unsafe ushort* GetRightMostToken(ushort* line, ushort delim)
    {
        ushort* result;
        ushort* pos;
        // The search starts at the last character and moves left, and the token is everything
        // after the rightmost delimiter. "a/b/c" with '/' gives "c", a line ending in the
        // delimiter gives the empty string at its terminator, and ",abc" gives "abc".
        pos = line + Module.wcslen(line) - 1;
        result = null;
        if ((*pos != delim))
        {
            do
            {
                // The first character is tested before the search stops; with no delimiter null
                // is returned.
                if ((pos == line))
                {
                    return result;
                }
                pos = pos - 1;
            }
            while ((*pos != delim));
        }
        result = pos + 1;
        return result;
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* InitBstr(_bstr_t* target, sbyte* s)
    {
        _bstr_t.Data_t* data;
        _bstr_t.Data_t* result;
        // A fresh block starts with no narrow copy and a count of 1, owned by target; the narrow
        // text is converted to a wide string stored at offset 0.
        data = (_bstr_t.Data_t*)(Module.@new(12u));
        bool done = false;
        try
        {
            if ((data != null))
            {
                *(int*)((byte*)data + 4) = 0;
                *(int*)((byte*)data + 8) = 1;
                *(int*)(data) = (int)(Module.ConvertStringToBSTR(s));
                result = data;
            }
            else
            {
                result = null;
            }
            done = true;
        }
        finally
        {
            // If anything inside the try leaves by an exception, done stays false and the block is
            // deleted so it is not lost.
            if (!(done))
            {
                Module.delete((void*)(data));
            }
        }
        *(int*)(target) = (int)(result);
        // The block pointer, or null when allocation failed, is stored in target before the error
        // is raised, so target does not keep an old pointer.
        if ((result == null))
        {
            Module._com_issue_error(unchecked((int)(-2147024882)));
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* InitBstr(_bstr_t* target, ushort* s)
    {
        _bstr_t.Data_t* data;
        int wideStr;
        _bstr_t.Data_t* result;
        data = (_bstr_t.Data_t*)(Module.@new(12u));
        bool done = false;
        try
        {
            if ((data != null))
            {
                *(int*)((byte*)data + 4) = 0;
                *(int*)((byte*)data + 8) = 1;
                wideStr = (int)(Module.SysAllocString(s));
                *(int*)(data) = wideStr;
                // A null source gives a wrapper with a null wide string and no error; only a
                // failed copy of a non-null source raises the error, and if that leaves by an
                // exception the finally deletes the block.
                if (((wideStr == 0) && (s != null)))
                {
                    Module._com_issue_error(unchecked((int)(-2147024882)));
                }
                result = data;
            }
            else
            {
                result = null;
            }
            done = true;
        }
        finally
        {
            if (!(done))
            {
                Module.delete((void*)(data));
            }
        }
        *(int*)(target) = (int)(result);
        if ((result == null))
        {
            Module._com_issue_error(unchecked((int)(-2147024882)));
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    public static unsafe void DestroyBstr(_bstr_t* s)
    {
        uint data;
        // This drops this wrapper's share and clears the pointer, so a second call does nothing.
        data = (uint)(*(int*)(s + 0));
        if ((data != 0))
        {
            Module.ReleaseBstrData((_bstr_t.Data_t*)(data));
            *(int*)(s + 0) = 0;
        }
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* AssignBstr(_bstr_t* target, _bstr_t* s)
    {
        // Without this check, assigning a wrapper to itself would release the shared block,
        // possibly freeing it, before reading it back.
        if ((target != s))
        {
            int newData;
            uint oldData;
            oldData = (uint)(*(int*)(target));
            if ((oldData != 0))
            {
                Module.ReleaseBstrData((_bstr_t.Data_t*)(oldData));
                *(int*)(target) = 0;
            }
            // The old block is released first; the new one is then shared, with its count raised
            // by one.
            newData = *(int*)(s + 0);
            *(int*)(target) = newData;
            if ((newData != 0))
            {
                Module.InterlockedIncrement((int*)(newData + 8));
            }
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* AssignBstr(_bstr_t* target, sbyte* s)
    {
        _bstr_t.Data_t* data;
        _bstr_t.Data_t* result;
        uint oldData;
        // The old value is released before the new block is built, so if building fails target
        // ends up null rather than holding the old text.
        oldData = (uint)(*(int*)(target));
        if ((oldData != 0))
        {
            Module.ReleaseBstrData((_bstr_t.Data_t*)(oldData));
            *(int*)(target) = 0;
        }
        data = (_bstr_t.Data_t*)(Module.@new(12u));
        bool done = false;
        try
        {
            if ((data != null))
            {
                *(int*)((byte*)data + 4) = 0;
                *(int*)((byte*)data + 8) = 1;
                *(int*)(data) = (int)(Module.ConvertStringToBSTR(s));
                result = data;
            }
            else
            {
                result = null;
            }
            done = true;
        }
        finally
        {
            if (!(done))
            {
                Module.delete((void*)(data));
            }
        }
        *(int*)(target) = (int)(result);
        if ((result == null))
        {
            Module._com_issue_error(unchecked((int)(-2147024882)));
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* AssignBstr(_bstr_t* target, ushort* s)
    {
        _bstr_t.Data_t* data;
        _bstr_t.Data_t* result;
        uint oldData;
        int wideStr;
        oldData = (uint)(*(int*)(target));
        if ((oldData != 0))
        {
            Module.ReleaseBstrData((_bstr_t.Data_t*)(oldData));
            *(int*)(target) = 0;
        }
        // As with the narrow overload, the old share is dropped first, and a null source leaves a
        // block with a null wide string.
        data = (_bstr_t.Data_t*)(Module.@new(12u));
        bool done = false;
        try
        {
            if ((data != null))
            {
                *(int*)((byte*)data + 4) = 0;
                *(int*)((byte*)data + 8) = 1;
                wideStr = (int)(Module.SysAllocString(s));
                *(int*)(data) = wideStr;
                if (((wideStr == 0) && (s != null)))
                {
                    Module._com_issue_error(unchecked((int)(-2147024882)));
                }
                result = data;
            }
            else
            {
                result = null;
            }
            done = true;
        }
        finally
        {
            if (!(done))
            {
                Module.delete((void*)(data));
            }
        }
        *(int*)(target) = (int)(result);
        if ((result == null))
        {
            Module._com_issue_error(unchecked((int)(-2147024882)));
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    public static unsafe _bstr_t* AppendBstr(_bstr_t* target, _bstr_t* s)
    {
        _bstr_t.Data_t* result;
        _bstr_t.Data_t* data;
        // The concatenation is built into a new block before the old one is released, because
        // InitBstrData reads target's current text; this also keeps appending a wrapper to itself
        // correct.
        data = (_bstr_t.Data_t*)(Module.@new(12u));
        bool done = false;
        try
        {
            if ((data != null))
            {
                result = Module.InitBstrData(data, target, s);
            }
            else
            {
                result = null;
            }
            done = true;
        }
        finally
        {
            if (!(done))
            {
                Module.delete((void*)(data));
            }
        }
        if ((result == null))
        {
            // On failure target keeps its previous block unchanged.
            Module._com_issue_error(unchecked((int)(-2147024882)));
        }
        else
        {
            uint oldData;
            oldData = (uint)(*(int*)(target));
            if ((oldData != 0))
            {
                Module.ReleaseBstrData((_bstr_t.Data_t*)(oldData));
                *(int*)(target) = 0;
            }
            *(int*)(target) = (int)(result);
        }
        return target;
    }
    #endregion

    #region Function __stdcall
    public static unsafe void FreeBstr(_bstr_t* s)
    {
        uint data;
        // This uses the same steps as DestroyBstr: release the share, then clear the pointer.
        data = (uint)(*(int*)(s + 0));
        if ((data != 0))
        {
            Module.ReleaseBstrData((_bstr_t.Data_t*)(data));
            *(int*)(s + 0) = 0;
        }
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* block, ushort* s)
    {
        // This sets up a caller-supplied block with count 1 and no narrow copy; SysAllocString
        // copies s, so s need not outlive the block.
        int wideStr;
        *(int*)((byte*)block + 4) = 0;
        *(int*)((byte*)block + 8) = 1;
        wideStr = (int)(Module.SysAllocString(s));
        *(int*)(block) = wideStr;
        if (((wideStr == 0) && (s != null)))
        {
            Module._com_issue_error(unchecked((int)(-2147024882)));
        }
        return block;
    }
    #endregion

    #region Function __stdcall
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* block, _bstr_t* s1, _bstr_t* s2)
    {
        uint data1;
        uint data2;
        string text;
        data1 = (uint)(*(int*)(s1 + 0));
        data2 = (uint)(*(int*)(s2 + 0));
        // An operand without data, or whose block holds no wide string, adds no text.
        text = ((data1 != 0) ? new string((char*)(*(uint*)(data1))) : "") + ((data2 != 0) ? new string((char*)(*(uint*)(data2))) : "");
        fixed (char* str = text)
        {
            // The managed string is pinned only for the call, which copies it, so "ab" joined with
            // "cd" leaves the block holding its own "abcd".
            return Module.InitBstrData(block, (ushort*)(str));
        }
    }
    #endregion

    #region Function __stdcall
    public static unsafe uint ReleaseBstrData(_bstr_t.Data_t* s)
    {
        uint narrowStr;
        uint wideStr;
        _bstr_t.Data_t* refCount;
        refCount = (_bstr_t.Data_t*)((byte*)s + 8);
        // The count is decremented first, and only the call that brings it to zero frees the wide
        // string with SysFreeString, the narrow copy with delete and then the block itself.
        if ((Module.InterlockedDecrement((int*)(refCount)) == 0))
        {
            if ((s != null))
            {
                wideStr = (uint)(*(int*)(s + 0));
                if ((wideStr != 0))
                {
                    Module.SysFreeString((ushort*)(wideStr));
                }
                narrowStr = (uint)(*(int*)((byte*)s + 4));
                if ((narrowStr != 0))
                {
                    Module.delete((void*)(narrowStr));
                }
                Module.delete((void*)(s));
            }
            return 0u;
        }
        // Otherwise the remaining count is returned, so a count of 2 comes back as 1.
        return unchecked((uint)(*(int*)(refCount)));
    }
    #endregion

    #region Function __stdcall
    public static unsafe void* DeleteBstrData(_bstr_t.Data_t* s, uint flags)
    {
        uint narrowStr;
        uint wideStr;
        // Both strings are freed regardless of the count; the lowest bit of flags also deletes the
        // block, and the block address is returned either way.
        wideStr = (uint)(*(int*)(s + 0));
        if ((wideStr != 0))
        {
            Module.SysFreeString((ushort*)(wideStr));
        }
        narrowStr = (uint)(*(int*)((byte*)s + 4));
        if ((narrowStr != 0))
        {
            Module.delete((void*)(narrowStr));
        }
        if ((((flags & 1) != 0)))
        {
            Module.delete((void*)(s));
        }
        return (void*)(s);
    }
    #endregion

    #region Function __stdcall
    public static unsafe ushort** GetBstrDataWideString(_bstr_t.Data_t* s)
    {
        // The wide string pointer is the first field, so the block address is also the address of
        // that field.
        return (ushort**)(s);
    }
    #endregion

    #region Function __stdcall
    public static unsafe void* AllocateBstrData(uint sz)
    {
        return Module.@new(sz);
    }
    #endregion

    #region Function __stdcall
    public static unsafe void FreeBstrData(_bstr_t.Data_t* s)
    {
        uint narrowStr;
        uint wideStr;
        // Both strings are freed, but the block, its count and both fields are left as they were,
        // so the fields point at freed memory until the block is set up again or deleted.
        wideStr = (uint)(*(int*)(s + 0));
        if ((wideStr != 0))
        {
            Module.SysFreeString((ushort*)(wideStr));
        }
        narrowStr = (uint)(*(int*)((byte*)s + 4));
        if ((narrowStr != 0))
        {
            Module.delete((void*)(narrowStr));
        }
    }
    #endregion

    #region Function __stdcall
    public static unsafe void DestroyBstrData(_bstr_t.Data_t* s)
    {
        uint narrowStr;
        uint wideStr;
        // This uses the same steps as FreeBstrData and leaves the block and its fields unchanged.
        wideStr = (uint)(*(int*)(s + 0));
        if ((wideStr != 0))
        {
            Module.SysFreeString((ushort*)(wideStr));
        }
        narrowStr = (uint)(*(int*)((byte*)s + 4));
        if ((narrowStr != 0))
        {
            Module.delete((void*)(narrowStr));
        }
    }
    #endregion

    #region Function __stdcall
    public static string GetValueOfKey(string[] keyValPairs, string keyName)
    {
        string pair;
        string value;
        int keyPos;
        int eqPos;
        int valueStart;
        System.Collections.IEnumerator enumerator;
        value = null;
        // Every pair is scanned and a match does not end the loop, so the last pair containing
        // keyName anywhere wins, and its value is the text after the first '='. With
        // {"id=7","port=80"} and "port" the result is "80", a matching pair without '=' returns
        // the whole pair, and no match returns null.
        enumerator = keyValPairs.GetEnumerator();
        if (enumerator.MoveNext())
        {
            do
            {
                pair = ((String)(enumerator.Current));
                keyPos = pair.IndexOf(keyName);
                if ((keyPos != -1))
                {
                    eqPos = pair.IndexOf('=');
                    valueStart = eqPos + 1;
                    value = pair.Substring(valueStart);
                }
            }
            while (enumerator.MoveNext());
        }
        return value;
    }
    #endregion

    #region Function __stdcall
    public static unsafe void ConverStringToChar(string src, ushort* dst)
    {
        int length;
        int i;
        // UTF-16 code units are copied one per ushort and a terminator goes at dst[Length], so dst
        // needs Length+1 slots.
        length = src.Length;
        char[] chars;
        chars = src.ToCharArray();
        i = 0;
        if ((i < length))
        {
            do
            {
                dst[i] = ((ushort)(chars[i]));
                i = i + 1;
            }
            while ((i < length));
        }
        dst[length] = unchecked((ushort)0);
    }
    #endregion

    #region Function __stdcall
    public static unsafe int CheckVrsnUpdate_simplePageRead(ushort* lnNum, ushort* vrsnNum)
    {
        System.Net.WebRequest webReq;
        int cnt;
        string strLine;
        System.IO.StreamReader sr;
        webReq = System.Net.WebRequest.Create("http://www.seldaTec.example");
        // The system default proxy is applied to the request.
        webReq.Proxy = System.Net.WebProxy.GetDefaultProxy();
        // Request failures throw from GetResponse before the try starts.
        sr = new System.IO.StreamReader(webReq.GetResponse().GetResponseStream());
        try
        {
            strLine = "";
            cnt = 0;
            if (!(strLine == null))
            {
                while (true)
                {
                    // Lines are written to the console numbered from 1 until ReadLine returns null
                    // at the end of the stream.
                    cnt = cnt + 1;
                    strLine = sr.ReadLine();
                    if (strLine == null)
                    {
                        break;
                    }
                    System.Console.WriteLine("{0}:{1}", cnt, strLine);
                }
            }
        }
        finally
        {
            // Closing the reader closes the response stream and frees the connection.
            sr.Close();
        }
        // The result is 1 whenever no exception escapes.
        return (1);
    }
    #endregion

    #region Function __stdcall
    public static int MakeWebRqst()
    {
        // Returns the constant 1 without doing any work.
        return (1);
    }
    #endregion

    #region Function __stdcall
    public static unsafe sbyte* GetBstrDataString(_bstr_t.Data_t* s)
    {
        // The narrow copy is built on first request and cached at offset 4; later calls return the
        // same pointer, which the release functions free along with the block.
        if ((*(int*)((byte*)s + 4) == 0))
        {
            *(int*)((byte*)s + 4) = (int)(Module.ConvertBSTRToString(*(ushort**)(s + 0)));
        }
        return (sbyte*)(*(int*)((byte*)s + 4));
    }
    #endregion

    #region Function __stdcall
    public static unsafe ushort IcmpChecksum(ushort* buffer, int size)
    {
        uint sum;
        sum = 0u;
        if ((size > 1))
        {
            uint count;
            // For a size of 2 or more, count equals size/2 words and size is reduced to the
            // leftover 0 or 1 byte, so a size of 5 gives count 2 and a leftover of 1.
            count = (uint)(((size - 2) >> 1) + 1);
            size = unchecked((int)count * -2 + size);
            do
            {
                sum = *buffer + sum;
                buffer = buffer + 1;
                count = count - 1u;
            }
            while ((0u < count));
        }
        if ((size != 0))
        {
            // A trailing odd byte is added as a value from 0 to 255.
            sum = *(byte*)buffer + sum;
        }
        // Carries above 16 bits are folded back in twice because the first fold can carry again.
        // Words 0xFFFF and 0x0001 sum to 0x10000, which folds to 0x0001, and the complement
        // returned is 0xFFFE.
        sum = (sum >> 16) + (sum & 65535u);
        return (ushort)unchecked(~((sum >> 16) + sum));
    }
    #endregion

    #region Function __stdcall
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool IsOwnEchoReply(sbyte* data, int nbytes, sockaddr_in* addr)
    {
        unchecked
        {
            ushort headerLen;
            icmphdr* icmp;
            // The IP header length is the low four bits of the first byte counted in 4-byte words,
            // so 0x45 gives 20 bytes.
            headerLen = (ushort)((*(int*)data & 15) << 2);
            // The packet must hold the IP header plus the 8-byte ICMP header before any ICMP field
            // is read.
            if ((nbytes < headerLen + 8))
            {
                return false;
            }
            icmp = (icmphdr*)((byte*)data + headerLen);
            // ICMP type 0 is an echo reply, and any other type is rejected.
            if ((*(byte*)icmp != 0))
            {
                return false;
            }
            // The identifier at offset 4 of the ICMP header is compared with the low 16 bits of
            // the process id, so only replies carrying this process's id match.
            return *(ushort*)((byte*)icmp + 4) == (ushort)Module.GetCurrentProcessId();
        }
    }
    #endregion

    #region Function __stdcall
    public static unsafe void HideSplash(SPLASH* s)
    {
        // The window handle is read from offset 16 of the SPLASH block and hidden with show
        // command 0, and the field at offset 4 is then cleared.
        Module.ShowWindow((HWND__*)(*(int*)((byte*)s + 16)), 0);
        *(int*)((byte*)s + 4) = 0;
    }
    #endregion
}
