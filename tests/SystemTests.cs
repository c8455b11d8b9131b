/*
 * Tests module routines that deal with the system: the ICMP checksum and echo-reply filter, hiding
 * a splash window, the domain-admin check, password-based encryption and reading the update page.
 * The domain test fills the shared static tables Domains and TokenGroups. The update test
 * redirects Console.Out and sets http_proxy, and puts both back in finally.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Xunit;

public unsafe class SystemTests
{
    [Fact]
    public void ComputesTheIcmpChecksum()
    {
        // Read as little-endian words, the header gives 0x0008, 0x0000, 0x3412 and 0x0100. These
        // sum to 0x351A, whose ones' complement is 0xCAE5.
        byte[] header = { 8, 0, 0, 0, 0x12, 0x34, 0, 1 };
        byte[] odd = { 1, 2, 3 };
        fixed (byte* p = header)
        fixed (byte* q = odd)
        {
            ushort sum = Module.IcmpChecksum((ushort*)p, 8);
            Assert.Equal(0xCAE5, sum);
            *(ushort*)(p + 2) = sum;
            Assert.Equal(0, Module.IcmpChecksum((ushort*)p, 8));
            // With an odd length, the last byte is added on its own: 0x0201 + 0x0003 = 0x0204,
            // whose complement is 0xFDFB.
            Assert.Equal(0xFDFB, Module.IcmpChecksum((ushort*)q, 3));
        }
    }

    /// <summary>
    /// 0x45 means an IPv4 header of 5 words (20 bytes), so the ICMP type sits at 20 and the
    /// identifier at 24. The identifier is set to the low 16 bits of the process id.
    /// </summary>
    static bool Reply(byte type, int nbytes)
    {
        byte[] packet = new byte[28];
        packet[0] = 0x45;
        packet[20] = type;
        BitConverter.GetBytes((ushort)System.Diagnostics.Process.GetCurrentProcess().Id).CopyTo(packet, 24);
        fixed (byte* p = packet)
        {
            return Module.IsOwnEchoReply((sbyte*)p, nbytes, null);
        }
    }

    [Fact]
    public void AcceptsOnlyAnEchoReplyForThisProcess()
    {
        // Type 0 (echo reply) passes. Type 8 (echo request) fails, and so does a packet one byte
        // shorter than 20 IP bytes plus 8 ICMP bytes.
        Assert.True(Reply(0, 28));
        Assert.False(Reply(8, 28));
        Assert.False(Reply(0, 27));
    }

    [Fact]
    public void HidesTheSplashWindow()
    {
        using (Form form = new Form())
        {
            form.Show();
            // SPLASH holds a field at offset 4, set here to 7, and the window handle at 16.
            // HideSplash hides the form and clears the field.
            SPLASH splash;
            *(int*)((byte*)&splash + 4) = 7;
            *(int*)((byte*)&splash + 16) = (int)form.Handle;
            Module.HideSplash(&splash);
            Assert.False(form.Visible);
            Assert.Equal(0, *(int*)((byte*)&splash + 4));
        }
    }

    static bool IsDomainAdmin(string domain)
    {
        fixed (char* name = domain)
        {
            return Module.IsDomainAdmin((ushort*)name);
        }
    }

    [Fact]
    public void TellsADomainAdminFromOthers()
    {
        // Domains ignores case, so "corp" finds CORP. Admin means the domain SID plus RID 512 is
        // in the token. OTHER has only 513, and NOWHERE fails the lookup.
        Module.Domains["CORP"] = new SecurityIdentifier("S-1-5-21-1-2-3");
        Module.Domains["OTHER"] = new SecurityIdentifier("S-1-5-21-4-5-6");
        Module.TokenGroups.Add(new SecurityIdentifier("S-1-5-21-1-2-3-512"));
        Module.TokenGroups.Add(new SecurityIdentifier("S-1-5-21-4-5-6-513"));
        Assert.True(IsDomainAdmin("corp"));
        Assert.False(IsDomainAdmin("OTHER"));
        Assert.False(IsDomainAdmin("NOWHERE"));
    }

    /// <summary>
    /// The 64-byte buffer is cut down to the length EncryptText reports. The password goes in
    /// narrow and null-terminated, the text goes in wide.
    /// </summary>
    static byte[] Encrypt(string password, string text)
    {
        byte[] encrypted = new byte[64];
        int len;
        fixed (byte* pwd = Encoding.ASCII.GetBytes(password + "\0"))
        fixed (char* txt = text)
        fixed (byte* enc = encrypted)
        {
            Module.EncryptText((sbyte*)pwd, (ushort*)txt, (sbyte*)enc, &len);
        }
        Array.Resize(ref encrypted, len);
        return encrypted;
    }

    [Fact]
    public void EncryptsTextWithThePassword()
    {
        // The result decrypts with AES, using the SHA-256 of the password as key and a zero IV,
        // back to the UTF-16 text. Equal inputs give equal output, and a one-letter case change in
        // the password changes it.
        byte[] encrypted = Encrypt("secret", "Hello, world");
        using (Aes aes = Aes.Create())
        {
            aes.Key = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes("secret"));
            aes.IV = new byte[16];
            byte[] plain = aes.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
            Assert.Equal("Hello, world", Encoding.Unicode.GetString(plain));
        }
        Assert.Equal(encrypted, Encrypt("secret", "Hello, world"));
        Assert.NotEqual(encrypted, Encrypt("secreT", "Hello, world"));
    }

    [Fact]
    public void PrintsTheUpdatePageNumbered()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        using (UpdatePage page = new UpdatePage("first\nsecond\n"))
        {
            // The page's address goes into http_proxy; its server answers any GET, proxied ones
            // too, with the given text.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + page.Port + "/");
            Console.SetOut(output);
            try
            {
                // The call returns 1 and prints each line of the page numbered from 1 as "n:line".
                Assert.Equal(1, Module.CheckVrsnUpdate_simplePageRead(null, null));
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }
        Assert.Equal("1:first" + Environment.NewLine + "2:second" + Environment.NewLine, output.ToString());
    }
}
