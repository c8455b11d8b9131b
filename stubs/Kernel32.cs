// Stand-in for kernel32's interlocked counters and process id, handed on to the framework.
unsafe partial class Module
{
    public static int InterlockedIncrement(int* target)
    {
        return System.Threading.Interlocked.Increment(ref *target);
    }

    public static int InterlockedDecrement(int* target)
    {
        return System.Threading.Interlocked.Decrement(ref *target);
    }

    public static uint GetCurrentProcessId()
    {
        return (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
    }
}
