/*
 * Exposes kernel32 LoadLibrary and FreeLibrary, so a native DLL can be loaded by path and its
 * module handle released later.
 */
using System;
using System.Runtime.InteropServices;

namespace ChipCardApplication.Libraries
{
    public class LibraryLoader
    {
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
