/*
 * Thin Objective-C runtime bindings for the macOS helpers: class and selector lookup, objc_msgSend
 * with the argument shapes they need, NSString and NSData from managed values, and an autorelease
 * pool scope. Only callable on macOS.
 */
using System.Runtime.InteropServices;

namespace PhotoCleaner.Avalonia.Services;

internal static class MacObjC
{
    private const string Lib = "/usr/lib/libobjc.dylib";

    [DllImport(Lib)]
    private static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib)]
    private static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib)]
    private static extern IntPtr objc_autoreleasePoolPush();

    [DllImport(Lib)]
    private static extern void objc_autoreleasePoolPop(IntPtr pool);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SendBool(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SendBool(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SendBool3(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendUtf8(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);

    public static IntPtr Class(string name) => objc_getClass(name);

    public static IntPtr Sel(string name) => sel_registerName(name);

    /// <summary>An autoreleased NSString; use inside an <see cref="AutoreleasePool"/>.</summary>
    public static IntPtr NSString(string value) =>
        SendUtf8(Class("NSString"), Sel("stringWithUTF8String:"), value);

    /// <summary>An autoreleased NSData holding a copy of the bytes.</summary>
    public static unsafe IntPtr NSData(byte[] bytes)
    {
        fixed (byte* p = bytes)
            return Send(Class("NSData"), Sel("dataWithBytes:length:"), (IntPtr)p, (IntPtr)bytes.Length);
    }

    /// <summary>Drains the objects autoreleased inside its scope.</summary>
    public sealed class AutoreleasePool : IDisposable
    {
        private IntPtr _pool = objc_autoreleasePoolPush();

        public void Dispose()
        {
            if (_pool == IntPtr.Zero) return;
            objc_autoreleasePoolPop(_pool);
            _pool = IntPtr.Zero;
        }
    }
}
