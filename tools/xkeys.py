#!/usr/bin/env python3
# The Linux key helper that the checks start through -chapterXKeyHelper (src/ChapterHud.cs,
# ChapterTestInput): reads lines "code down" from stdin (a macOS virtual key code, 1 press /
# 0 release) and presses or releases that key on X display :99 with XTest. Unknown codes are
# ignored. At EOF every key still held is released. Only ctypes on libX11 and libXtst.
import ctypes
import sys

x11 = ctypes.CDLL("libX11.so.6")
xtst = ctypes.CDLL("libXtst.so.6")
x11.XOpenDisplay.restype = ctypes.c_void_p
x11.XOpenDisplay.argtypes = [ctypes.c_char_p]
x11.XKeysymToKeycode.restype = ctypes.c_ubyte
x11.XKeysymToKeycode.argtypes = [ctypes.c_void_p, ctypes.c_ulong]
x11.XFlush.argtypes = [ctypes.c_void_p]
x11.XCloseDisplay.argtypes = [ctypes.c_void_p]
xtst.XTestFakeKeyEvent.argtypes = [ctypes.c_void_p, ctypes.c_uint, ctypes.c_int, ctypes.c_ulong]

# macOS virtual key code -> X keysym.
KEYSYMS = {
    4: 0x68,     # H
    13: 0x77,    # W
    14: 0x65,    # E
    18: 0x31,    # 1
    36: 0xff0d,  # Return
    38: 0x6a,    # J
    46: 0x6d,    # M
    48: 0xff09,  # Tab
    49: 0x20,    # space
    56: 0xffe1,  # Shift_L
    123: 0xff51,  # Left
    124: 0xff53,  # Right
    125: 0xff54,  # Down
    126: 0xff52,  # Up
}

display = x11.XOpenDisplay(b":99")
if not display:
    sys.stderr.write("xkeys.py: cannot open display :99\n")
    sys.exit(1)

held = set()


def send(keycode, press):
    xtst.XTestFakeKeyEvent(display, keycode, 1 if press else 0, 0)
    x11.XFlush(display)


for line in iter(sys.stdin.readline, ""):
    parts = line.split()
    if len(parts) != 2:
        continue
    try:
        code, down = int(parts[0]), parts[1] != "0"
    except ValueError:
        continue
    keysym = KEYSYMS.get(code)
    if keysym is None:
        continue
    keycode = x11.XKeysymToKeycode(display, keysym)
    if keycode == 0:
        continue
    send(keycode, down)
    if down:
        held.add(keycode)
    else:
        held.discard(keycode)

for keycode in held:
    send(keycode, False)
x11.XCloseDisplay(display)
sys.exit(0)
