// Stand-in of Unity's Screen: the size of the X display's default screen (through the display
// connection that Input uses), else 1600×900 when there is no display.
namespace UnityEngine
{
    public static class Screen
    {
        static bool known;
        static int w = 1600, h = 900;

        static void Measure()
        {
            if (known) return;
            known = true;
            System.IntPtr display = X11.Handle;
            if (display == System.IntPtr.Zero) return;
            int screen = X11.XDefaultScreen(display);
            int dw = X11.XDisplayWidth(display, screen), dh = X11.XDisplayHeight(display, screen);
            if (dw > 0 && dh > 0) { w = dw; h = dh; }
        }

        public static int width { get { Measure(); return w; } }
        public static int height { get { Measure(); return h; } }
    }
}
