using System.Windows.Forms;

// Stand-in for user32's ShowWindow, handed on to Windows Forms: 0 (SW_HIDE) hides the window,
// other values show it. Returns whether it was visible before.
unsafe partial class Module
{
    public static int ShowWindow(HWND__* hWnd, int nCmdShow)
    {
        Control window = Control.FromHandle((System.IntPtr)hWnd);
        if (window == null)
        {
            return 0;
        }
        bool wasVisible = window.Visible;
        window.Visible = nCmdShow != 0;
        return wasVisible ? 1 : 0;
    }
}
