/*
 * Gets the Windows media transport controls for one specific window handle. It wraps the runtime
 * class name in an HSTRING and asks WinRT for that class's activation factory through the window
 * interop interface. It then calls GetForWindow on the factory, asking for IInspectable, and wraps
 * the returned native pointer as a projected object. Native resources are freed in nested finally
 * blocks in the reverse order they were taken. A zero handle, a nonzero HRESULT or a null pointer
 * at any step returns null.
 */
using System.Runtime.InteropServices;

namespace Callevia.Desktop.Smtc;

internal static class SmtcInterop
{
    [DllImport("api-ms-win-core-winrt-string-l1-1-0.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        int length,
        out nint hstring);

    [DllImport("api-ms-win-core-winrt-string-l1-1-0.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("api-ms-win-core-winrt-l1-1-0.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int RoGetActivationFactory(
        nint activatableClassId,
        [In] ref Guid iid,
        out nint factory);

    private static readonly Guid IInspectableGuid = new("af86e2e0-b12d-4c6a-9c5a-d7aa65101e90");
    /// <summary>
    /// This must equal the Guid attribute on ISystemMediaTransportControlsInterop, so the factory
    /// is queried for that interface.
    /// </summary>
    private static readonly Guid InteropGuid = new("ddb0472d-c911-4a1f-86d9-dc3d71a95f5a");

    /// <summary>
    /// The three methods before GetForWindow fill the IInspectable vtable slots.
    /// InterfaceIsIUnknown supplies only the IUnknown methods, so without them GetForWindow would
    /// call the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("ddb0472d-c911-4a1f-86d9-dc3d71a95f5a")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISystemMediaTransportControlsInterop
    {
        [PreserveSig]
        int GetIids(out uint iidCount, out nint iids);

        [PreserveSig]
        int GetRuntimeClassName(out nint className);

        [PreserveSig]
        int GetTrustLevel(out int trustLevel);

        [PreserveSig]
        int GetForWindow(nint appWindow, [In] ref Guid riid, out nint mediaTransportControl);
    }

    public static Windows.Media.SystemMediaTransportControls? GetForWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }

        const string className = "Windows.Media.SystemMediaTransportControls";
        if (WindowsCreateString(className, className.Length, out nint classHandle) != 0 || classHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // Copied into a local because a static readonly field cannot be passed by ref.
            Guid interopIid = InteropGuid;
            if (RoGetActivationFactory(classHandle, ref interopIid, out nint factoryPtr) != 0 || factoryPtr == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var interop = (ISystemMediaTransportControlsInterop)Marshal.GetObjectForIUnknown(factoryPtr);
                Guid inspectableIid = IInspectableGuid;
                int hr = interop.GetForWindow(hwnd, ref inspectableIid, out nint nativePtr);
                if (hr != 0 || nativePtr == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    // The reference GetForWindow returned is released in the finally below, so the
                    // projected wrapper must hold a reference of its own.
                    return Windows.Media.SystemMediaTransportControls.FromAbi(nativePtr);
                }
                finally
                {
                    Marshal.Release(nativePtr);
                }
            }
            finally
            {
                Marshal.Release(factoryPtr);
            }
        }
        finally
        {
            // The class-name HSTRING is needed only for the factory lookup, but it is freed here
            // on every path, including the early returns.
            WindowsDeleteString(classHandle);
        }
    }
}
