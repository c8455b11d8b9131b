/*
 * Tests the module's _bstr_t, _variant_t, HRESULT and GUID helpers by reading their memory
 * directly. A _bstr_t holds the 32-bit address of a shared Data_t block, and these tests follow
 * that address. They read the wide text at offset 0 and the reference count at offset 8 to check
 * building, sharing, appending, assignment and release. Addresses are narrowed to uint, which
 * holds because @new hands out blocks below 2 GB.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public unsafe class BstrTests
{
    /// <summary>
    /// Follows two addresses: the _bstr_t's 4 bytes point to the Data_t block, and that block's
    /// first 4 bytes point to the wide text.
    /// </summary>
    static string Text(_bstr_t* s)
    {
        return new string((char*)*(uint*)*(uint*)s);
    }

    static int RefCount(_bstr_t* s)
    {
        return *(int*)(*(uint*)s + 8);
    }

    [Fact]
    public void BuildsSharesAppendsAndGivesANarrowCopy()
    {
        _bstr_t a, b, c;
        fixed (byte* narrow = Encoding.ASCII.GetBytes("ab\0"))
        fixed (char* wide = "cd")
        {
            Module.InitBstr(&a, (sbyte*)narrow);
            Module.InitBstr(&b, (ushort*)wide);
        }
        // Building from another _bstr_t shares its block: both hold the same address, and the
        // count goes from 1 to 2.
        Module.InitBstr(&c, &a);
        Assert.Equal(*(int*)&a, *(int*)&c);
        Assert.Equal(2, RefCount(&a));

        // Appending to c, which shares a's block, leaves a as "ab" and drops a's count back to 1,
        // so c ends up on a block of its own.
        Module.AppendBstr(&c, &b);
        Assert.Equal("abcd", Text(&c));
        Assert.Equal("ab", Text(&a));
        Assert.Equal(1, RefCount(&a));
        // The narrow copy kept in c's block is handed out again on a second call, so both calls
        // return the same pointer.
        sbyte* copy = Module.GetBstrDataString((_bstr_t.Data_t*)*(uint*)&c);
        Assert.Equal("abcd", new string(copy));
        Assert.True(copy == Module.GetBstrDataString((_bstr_t.Data_t*)*(uint*)&c));
    }

    [Fact]
    public void AppendsOperandsThatHoldNoData()
    {
        // An address of 0 means no data: appending it leaves a unchanged, and appending a to it
        // gives it a's text.
        _bstr_t empty, a;
        *(int*)&empty = 0;
        fixed (char* wide = "xy")
        {
            Module.InitBstr(&a, (ushort*)wide);
        }
        Module.AppendBstr(&a, &empty);
        Assert.Equal("xy", Text(&a));
        Module.AppendBstr(&empty, &a);
        Assert.Equal("xy", Text(&empty));
    }

    [Fact]
    public void AssignsAndReleasesByReferenceCount()
    {
        _bstr_t a, b;
        fixed (byte* narrow = Encoding.ASCII.GetBytes("one\0"))
        fixed (char* wide = "two")
        {
            Module.InitBstr(&a, (sbyte*)narrow);
            Module.InitBstr(&b, (ushort*)wide);
            // Assigning from another _bstr_t shares a's block, raising its count to 2.
            Module.AssignBstr(&b, &a);
            Assert.Equal("one", Text(&b));
            Assert.Equal(2, RefCount(&a));
            // Assigning plain text lets go of a's block, so its count returns to 1.
            Module.AssignBstr(&b, (ushort*)wide);
            Assert.Equal("two", Text(&b));
            Assert.Equal(1, RefCount(&a));
            Module.AssignBstr(&b, (sbyte*)narrow);
            Assert.Equal("one", Text(&b));
        }
        // The block address is saved so the count can still be read after a is zeroed. AddRef
        // takes it to 2 and DestroyBstr brings it back to 1, leaving the block alive.
        uint block = *(uint*)&a;
        Module.AddRefBstr(&a);
        Module.DestroyBstr(&a);
        Assert.Equal(0, *(int*)&a);
        Assert.Equal(1, *(int*)(block + 8));
        Module.FreeBstr(&b);
        Assert.Equal(0, *(int*)&b);
    }

    [Fact]
    public void CopiesAVariantHoldingABstr()
    {
        _variant_t src, dst;
        // A VT_BSTR variant is built by hand: type 8 in the first 16 bits and the BSTR address in
        // the 32 bits at offset 8.
        fixed (char* wide = "xy")
        {
            *(ushort*)&src = 8;
            *(int*)((byte*)&src + 8) = (int)Module.SysAllocString((ushort*)wide);
        }
        Module.InitVariant(&dst, &src);
        Assert.Equal(8, *(ushort*)&dst);
        // The copy gets its own BSTR, at a different address but with the same text.
        Assert.NotEqual(*(int*)((byte*)&src + 8), *(int*)((byte*)&dst + 8));
        Assert.Equal("xy", new string((char*)*(uint*)((byte*)&dst + 8)));
    }

    [Fact]
    public void RaisesOnlyNegativeHresults()
    {
        // Zero and positive codes such as 1 pass. A negative code is thrown as a COMException that
        // carries it.
        Module.CheckError(0);
        Module.CheckError(1);
        COMException error = Assert.Throws<COMException>(() => Module.CheckError(unchecked((int)0x8007000E)));
        Assert.Equal(unchecked((int)0x8007000E), error.ErrorCode);
    }

    [Fact]
    public void ComparesGuidsByteForByte()
    {
        // Flipping one bit of the last byte makes IsEqualGUID return 0.
        Guid one = Guid.NewGuid();
        Guid same = one;
        Guid other = one;
        ((byte*)&other)[15] ^= 1;
        Assert.Equal(1, Module.IsEqualGUID((_GUID*)&one, (_GUID*)&same));
        Assert.Equal(0, Module.IsEqualGUID((_GUID*)&one, (_GUID*)&other));
    }
}
