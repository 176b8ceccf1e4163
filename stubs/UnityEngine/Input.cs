// Stand-in of Unity's Input (and KeyCode): keys and mouse are read from the X display's real
// keyboard and pointer through libX11 (XQueryKeymap, XQueryPointer) once per frame, when DISPLAY
// is set and opens; without a display there is no input at all. A test may hold keys with SetKey.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>Unity's key codes, with Unity's own numbers (the game counts on KeyCode.Alpha1 + i).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    /// <summary>
    /// The one connection to the X display, shared by Input and Screen. Opened on first use when
    /// DISPLAY is set; Handle stays IntPtr.Zero when there is no display or libX11 is missing.
    /// </summary>
    internal static class X11
    {
        const string Lib = "libX11.so.6";
        [DllImport(Lib, ExactSpelling = true)] internal static extern IntPtr XOpenDisplay(string name);
        [DllImport(Lib, ExactSpelling = true)] internal static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(Lib, ExactSpelling = true)] internal static extern int XDefaultScreen(IntPtr display);
        [DllImport(Lib, ExactSpelling = true)] internal static extern int XDisplayWidth(IntPtr display, int screen);
        [DllImport(Lib, ExactSpelling = true)] internal static extern int XDisplayHeight(IntPtr display, int screen);
        [DllImport(Lib, ExactSpelling = true)] internal static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
        [DllImport(Lib, ExactSpelling = true)] internal static extern int XQueryKeymap(IntPtr display, byte[] keys);
        [DllImport(Lib, ExactSpelling = true)]
        internal static extern int XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child,
            out int rootX, out int rootY, out int winX, out int winY, out uint mask);

        static bool tried;
        static IntPtr handle;

        internal static IntPtr Handle
        {
            get
            {
                if (tried) return handle;
                tried = true;
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return handle;
                try { handle = XOpenDisplay(null); }
                catch (Exception) { handle = IntPtr.Zero; } // libX11 missing: no input, no throw
                return handle;
            }
        }
    }

    public static class Input
    {
        const int Size = 512; // covers every KeyCode value above
        const uint Button1Mask = 1u << 8, Button2Mask = 1u << 9, Button3Mask = 1u << 10;

        // X keysym for each KeyCode read from the keyboard (mouse buttons come from the pointer mask).
        static readonly (KeyCode key, uint keysym)[] keysyms = BuildKeysyms();
        static byte[] xcodes; // X keycode per KeyCode value, 0 = not on this keyboard
        static readonly byte[] keymap = new byte[32];
        static bool[] held = new bool[Size], previous = new bool[Size];
        static readonly bool[] testHeld = new bool[Size];
        static Vector3 position;
        static Vector2? testPosition;

        static (KeyCode, uint)[] BuildKeysyms()
        {
            var list = new System.Collections.Generic.List<(KeyCode, uint)>
            {
                (KeyCode.Backspace, 0xff08), (KeyCode.Tab, 0xff09), (KeyCode.Return, 0xff0d),
                (KeyCode.Escape, 0xff1b), (KeyCode.Space, 0x20),
                (KeyCode.UpArrow, 0xff52), (KeyCode.DownArrow, 0xff54),
                (KeyCode.RightArrow, 0xff53), (KeyCode.LeftArrow, 0xff51),
                (KeyCode.LeftShift, 0xffe1), (KeyCode.RightShift, 0xffe2),
            };
            for (int i = 0; i < 10; i++) list.Add((KeyCode.Alpha0 + i, 0x30u + (uint)i));
            for (int i = 0; i < 26; i++) list.Add((KeyCode.A + i, 0x61u + (uint)i));
            return list.ToArray();
        }

        /// <summary>
        /// Called by the engine loop once at the start of every frame: one XQueryKeymap and one
        /// XQueryPointer, then the held set and its down/up edges against the previous frame. A key
        /// pressed and released between two polls is not seen.
        /// </summary>
        internal static void NewFrame()
        {
            var swap = previous; previous = held; held = swap;
            Array.Copy(testHeld, held, Size);
            IntPtr display = X11.Handle;
            if (display != IntPtr.Zero)
            {
                if (xcodes == null)
                {
                    xcodes = new byte[Size];
                    foreach (var (key, sym) in keysyms) xcodes[(int)key] = X11.XKeysymToKeycode(display, (UIntPtr)sym);
                }
                X11.XQueryKeymap(display, keymap);
                foreach (var (key, _) in keysyms)
                {
                    int code = xcodes[(int)key];
                    if (code != 0 && (keymap[code >> 3] & (1 << (code & 7))) != 0) held[(int)key] = true;
                }
                X11.XQueryPointer(display, X11.XDefaultRootWindow(display), out _, out _,
                    out int rootX, out int rootY, out _, out _, out uint mask);
                if ((mask & Button1Mask) != 0) held[(int)KeyCode.Mouse0] = true;
                if ((mask & Button3Mask) != 0) held[(int)KeyCode.Mouse1] = true;
                if ((mask & Button2Mask) != 0) held[(int)KeyCode.Mouse2] = true;
                position = new Vector3(rootX, Screen.height - 1 - rootY, 0);
            }
            if (testPosition.HasValue) position = new Vector3(testPosition.Value.x, testPosition.Value.y, 0);
        }

        static bool Held(KeyCode key) { int k = (int)key; return k > 0 && k < Size && held[k]; }
        static bool Was(KeyCode key) { int k = (int)key; return k > 0 && k < Size && previous[k]; }

        public static bool GetKey(KeyCode key) => Held(key);
        public static bool GetKeyDown(KeyCode key) => Held(key) && !Was(key);
        public static bool GetMouseButton(int button) => button >= 0 && button <= 2 && GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button <= 2 && GetKeyDown(KeyCode.Mouse0 + button);

        /// <summary>Pointer in pixels, origin at the bottom-left of the screen, z = 0.</summary>
        public static Vector3 mousePosition => position;

        /// <summary>Always zero: X gives no scroll state to poll.</summary>
        public static Vector2 mouseScrollDelta => new Vector2(0, 0);

        /// <summary>A test holds or releases a key; OR-ed with the X keyboard, seen from the next NewFrame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            int k = (int)key;
            if (k > 0 && k < Size) testHeld[k] = held;
        }

        /// <summary>A test places the pointer (Unity pixels); it replaces the X pointer position from the next NewFrame on.</summary>
        public static void SetMousePosition(Vector2 position) => testPosition = position;
    }
}
