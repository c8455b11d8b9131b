using System;
using System.Runtime.InteropServices;

// Stand-in for the C runtime that the 32-bit build links: operator new and delete, and the string
// and character functions the module calls (C locale, 16-bit wide characters). The module keeps
// addresses in 32-bit fields, so every block comes from one region that libc's mmap places below
// 2 GB.
unsafe partial class Module
{
    [DllImport("libc")]
    static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    const uint HeapSize = 64u << 20;
    static readonly object heapLock = new object();
    static byte* heap;
    static uint heapUsed;
    static System.Collections.Generic.List<IntPtr> freed = new System.Collections.Generic.List<IntPtr>();

    public static void* @new(uint size)
    {
        lock (heapLock)
        {
            if (heap == null)
            {
                // PROT_READ|PROT_WRITE, MAP_PRIVATE|MAP_ANONYMOUS, at a low hint.
                heap = (byte*)mmap((IntPtr)0x10000000, (UIntPtr)HeapSize, 3, 0x22, -1, IntPtr.Zero);
                if ((long)heap == -1 || (ulong)heap + HeapSize > 0x80000000u)
                {
                    throw new OutOfMemoryException("no region below 2 GB for the 32-bit heap");
                }
            }
            // Each block keeps its size in the 8 bytes before it; a freed block that is large
            // enough is handed out again.
            size = (size + 7u) & ~7u;
            foreach (IntPtr block in freed)
            {
                if (*(uint*)((byte*)block - 8) >= size)
                {
                    freed.Remove(block);
                    return (void*)block;
                }
            }
            if (HeapSize - heapUsed < size + 8u)
            {
                return null;
            }
            byte* result = heap + heapUsed + 8;
            *(uint*)(result - 8) = size;
            heapUsed = heapUsed + size + 8u;
            return result;
        }
    }

    public static void delete(void* block)
    {
        if (block != null)
        {
            lock (heapLock)
            {
                freed.Add((IntPtr)block);
            }
        }
    }

    public static int memcmp(void* a, void* b, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            int diff = ((byte*)a)[i] - ((byte*)b)[i];
            if (diff != 0)
            {
                return diff;
            }
        }
        return 0;
    }

    public static ushort* wcscpy(ushort* dst, ushort* src)
    {
        ushort* d = dst;
        while ((*d++ = *src++) != 0)
        {
        }
        return dst;
    }

    public static uint wcslen(ushort* s)
    {
        uint len = 0;
        while (s[len] != 0)
        {
            len++;
        }
        return len;
    }

    public static int toupper(int c)
    {
        return (c >= 'a' && c <= 'z') ? c - 32 : c;
    }

    public static int isdigit(int c)
    {
        return (c >= '0' && c <= '9') ? 1 : 0;
    }
}
