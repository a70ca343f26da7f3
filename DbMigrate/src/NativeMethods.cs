/*
 * Win32 interop: registers a named window message and posts it, for example to every top-level
 * window via HWND_BROADCAST.
 */
using System;
using System.Runtime.InteropServices;

namespace DbMigrate
{
    internal class NativeMethods
    {
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg,
            IntPtr wparam, IntPtr lparam);

        public const int HWND_BROADCAST = 0xFFFF;

        /// <summary>
        /// Registered once when the class is first used; every process registering the same name
        /// receives the same message id.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");
    }
}
