/*
 * The Win32 SIZE structure passed to the shell's item image factory.
 */
using System.Runtime.InteropServices;

namespace PhotoCleaner.Avalonia.Services;

[StructLayout(LayoutKind.Sequential)]
internal struct ShellSize(int cx, int cy)
{
    public int Cx = cx;
    public int Cy = cy;
}
