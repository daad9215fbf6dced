using System;
using System.Runtime.InteropServices;

namespace RyGT
{
    // The theme calls Dark makes; each returns an HRESULT, 0 for S_OK.
    internal static class Native
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        public static extern int SetWindowTheme(IntPtr window, string subAppName, string subIdList);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    }
}
