/*
 * Tests the module's text helpers on raw wide (ushort) and narrow (sbyte) buffers. They cover
 * stored app strings, upper-casing, narrow and wide conversion, hex encoding and decoding, hyphen
 * stripping, quote-aware splitting, key lookup and finding the last token. Every input is
 * null-terminated, either by pinning a C# string or by an explicit "\0". Output buffers are
 * stackalloc'd with room for the terminator.
 */
using System.Text;
using Xunit;

public unsafe class TextTests
{
    static string Narrow(sbyte* s)
    {
        return new string(s);
    }

    [Fact]
    public void SetsUpTheAppData()
    {
        fixed (char* app = "App")
        fixed (char* root = "Software\\Root")
        fixed (char* hidden = "Hidden")
        fixed (char* preVista = "PreVista")
        {
            // The four strings are read back afterwards from the SELDATEC_ fields.
            Module.SetupAppDataInUtil((ushort*)app, (ushort*)root, (ushort*)hidden, (ushort*)preVista);
        }
        Assert.Equal("App", new string((char*)Module.SELDATEC_APPNAME));
        Assert.Equal("Software\\Root", new string((char*)Module.SELDATEC_SW_REG_ROOT));
        Assert.Equal("Hidden", new string((char*)Module.SELDATEC_SW_REG_ROOT_HDN));
        Assert.Equal("PreVista", new string((char*)Module.SELDATEC_SW_REG_ROOT_HDN_PREVISTA));
    }

    [Fact]
    public void ConvertsToUpperInPlace()
    {
        char[] text = "aBz9-q".ToCharArray();
        fixed (char* p = text)
        {
            // Only the first 5 characters are converted: "aBz9-" becomes "ABZ9-" while the sixth,
            // 'q', stays lower case. Digits and '-' pass through unchanged.
            Module.ConvertToUpper((ushort*)p, (ushort*)p, 5);
        }
        Assert.Equal("ABZ9-q", new string(text));
    }

    [Fact]
    public void ConvertsBetweenNarrowAndWide()
    {
        char* wide = stackalloc char[16];
        sbyte* narrow = stackalloc sbyte[8];
        fixed (byte* src = Encoding.ASCII.GetBytes("abc\0"))
        {
            Module.ConvertCharToTChar((sbyte*)src, (ushort*)wide);
        }
        Assert.Equal("abc", new string(wide));
        // A null narrow source gives an empty wide string.
        Module.ConvertCharToTChar(null, (ushort*)wide);
        Assert.Equal("", new string(wide));
        fixed (char* src = "xyz")
        {
            Module.ConvertTCharToChar((ushort*)src, narrow);
        }
        Assert.Equal("xyz", Narrow(narrow));
        // Takes a managed string and writes it out as null-terminated wide characters.
        Module.ConverStringToChar("hi there", (ushort*)wide);
        Assert.Equal("hi there", new string(wide));
    }

    [Fact]
    public void ConvertsBytesToHexAndBack()
    {
        // Two digits per byte plus a terminator: 3 bytes give "3C0AFF" in upper case, and the call
        // returns 6.
        sbyte* hex = stackalloc sbyte[7];
        sbyte* bytes = stackalloc sbyte[3];
        fixed (byte* src = new byte[] { 0x3C, 0x0A, 0xFF })
        {
            Assert.Equal(6, Module.ConvertBytesToHexStr((sbyte*)src, 3, hex));
        }
        Assert.Equal("3C0AFF", Narrow(hex));
        byte[] input = Encoding.ASCII.GetBytes("7fA0b\0");
        bytes[2] = 1;
        fixed (byte* src = input)
        {
            // Only whole pairs are decoded: "7f" and "A0" give 2 bytes and the lone 'b' is left
            // out. Upper and lower case both parse.
            Assert.Equal(2, Module.ConvertHexStrToBytes((sbyte*)src, 5, bytes));
        }
        Assert.Equal(0x7F, (byte)bytes[0]);
        Assert.Equal(0xA0, (byte)bytes[1]);
        // The output is ended after the last byte; the caller's hex string stays as it was.
        Assert.Equal(0, bytes[2]);
        Assert.Equal("7fA0b\0", Encoding.ASCII.GetString(input));
        // Hex letters map to 10 through 15, so 'b' is 11. Digits map to themselves.
        Assert.Equal(11, Module.getDecimalValForHexChar('b'));
        Assert.Equal(7, Module.getDecimalValForHexChar('7'));
    }

    [Fact]
    public void StripsHyphens()
    {
        char* dst = stackalloc char[16];
        fixed (char* src = "AB-CD--E-")
        {
            // Every hyphen goes, including a run of two and a trailing one.
            Module.StripHiphens((ushort*)src, (ushort*)dst);
        }
        Assert.Equal("ABCDE", new string(dst));
    }

    static string[] Split(string line)
    {
        // The line is pinned with a terminator and Split fills fields with one pointer per field.
        // Each field becomes a string while the array is still pinned, and the slot after the last
        // field is null. With 16 slots the line can have at most 15 fields.
        char[] text = (line + "\0").ToCharArray();
        ushort** fields = stackalloc ushort*[16];
        fixed (char* p = text)
        {
            int count = Module.Split((ushort*)p, fields, ',');
            Assert.True(fields[count] == null);
            string[] result = new string[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = new string((char*)fields[i]);
            }
            return result;
        }
    }

    [Fact]
    public void SplitsOnDelimitersKeepingQuotedText()
    {
        // Quotes are dropped and commas inside them kept, so "b,c" is one field. Empty fields
        // between commas and after a trailing comma count, and an empty line gives one empty
        // field.
        Assert.Equal(new[] { "a", "", "b,c", "" }, Split("a,,\"b,c\","));
        Assert.Equal(new[] { "" }, Split(""));
    }

    [Fact]
    public void SplitStopsAtAnUnterminatedQuote()
    {
        // An unterminated quote is dropped and the text after it, "yz", ends up as the last field.
        Assert.Equal(new[] { "x", "yz" }, Split("x,\"yz"));
    }

    [Fact]
    public void FindsTheValueOfAKey()
    {
        // Entries are key=value; a key that isn't there gives null.
        string[] pairs = { "name=Ann", "role=admin" };
        Assert.Equal("admin", Module.GetValueOfKey(pairs, "role"));
        Assert.Null(Module.GetValueOfKey(pairs, "age"));
    }

    [Fact]
    public void FindsTheRightMostToken()
    {
        fixed (char* first = ",abc")
        fixed (char* none = "abc")
        fixed (char* inner = "x,y,abc")
        {
            // Returns the text after the last delimiter, even one at the start. Text with no
            // delimiter gives null.
            Assert.Equal("abc", new string((char*)Module.GetRightMostToken((ushort*)first, ',')));
            Assert.True(Module.GetRightMostToken((ushort*)none, ',') == null);
            Assert.Equal("abc", new string((char*)Module.GetRightMostToken((ushort*)inner, ',')));
        }
    }
}
