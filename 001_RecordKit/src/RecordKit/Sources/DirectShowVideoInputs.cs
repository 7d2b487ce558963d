/*
 * Lists DirectShow video input devices. Enumerate creates the enumerator class named by
 * CLSID_SystemDeviceEnum and asks it for monikers in CLSID_VideoInputDeviceCategory. It passes
 * each moniker, with one shared bind context, to Describe. Describe filters by display name and
 * reads FriendlyName and DevicePath from the moniker's property bag through ReadString. A failure
 * partway through returns whatever has been collected so far, which may be an empty list, and a
 * failing device drops only that device. COM objects are released in finally blocks, whichever way
 * the code exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RecordKit.Sources;

internal static class DirectShowVideoInputs
{
    private static readonly Guid CLSID_SystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
    private static readonly Guid CLSID_VideoInputDeviceCategory = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    /// <summary>
    /// Taken from the Guid attribute on the ComImport interface declared below, so the requested
    /// IID and the cast target cannot drift apart.
    /// </summary>
    private static readonly Guid IID_IPropertyBag = typeof(IPropertyBag).GUID;

    public static IReadOnlyList<DirectShowVideoInput> Enumerate()
    {
        var results = new List<DirectShowVideoInput>();
        ICreateDevEnum? devEnum = null;
        System.Runtime.InteropServices.ComTypes.IEnumMoniker? enumMoniker = null;
        System.Runtime.InteropServices.ComTypes.IBindCtx? bindCtx = null;

        try
        {
            // Each early return below hands back the still-empty list rather than throwing, so
            // callers see "no devices" instead of an error.
            var type = Type.GetTypeFromCLSID(CLSID_SystemDeviceEnum);
            if (type is null)
            {
                return results;
            }

            devEnum = (ICreateDevEnum?)Activator.CreateInstance(type);
            if (devEnum is null)
            {
                return results;
            }

            var category = CLSID_VideoInputDeviceCategory;
            // Any result other than 0 (S_OK) is treated as no devices, and that includes success
            // codes such as S_FALSE.
            int hr = devEnum.CreateClassEnumerator(ref category, out enumMoniker, 0);
            if (hr != 0 || enumMoniker is null)
            {
                return results;
            }

            // One bind context is created here and reused for every moniker's GetDisplayName and
            // BindToStorage call, then released once in the outer finally.
            hr = CreateBindCtx(0, out bindCtx);
            if (hr != 0 || bindCtx is null)
            {
                return results;
            }

            // The array has one slot because Next is asked for one moniker at a time. The loop
            // stops on any return other than S_OK, for example S_FALSE once the enumeration is
            // exhausted.
            var monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0)
            {
                var moniker = monikers[0];
                try
                {
                    var info = Describe(moniker, bindCtx);
                    if (info is not null)
                    {
                        results.Add(info);
                    }
                }
                catch
                {
                    // A single misbehaving device should not kill enumeration.
                }
                finally
                {
                    // Runs whether Describe returned a device, returned null, or threw, so no
                    // moniker is leaked on a skipped device.
                    Marshal.ReleaseComObject(moniker);
                }
            }
        }
        catch
        {
            // Leave the list as-is on any unexpected failure.
        }
        finally
        {
            // The null checks cover the early returns and exceptions that happen before the later
            // objects are obtained.
            if (enumMoniker is not null)
            {
                Marshal.ReleaseComObject(enumMoniker);
            }

            if (bindCtx is not null)
            {
                Marshal.ReleaseComObject(bindCtx);
            }

            if (devEnum is not null)
            {
                Marshal.ReleaseComObject(devEnum);
            }
        }

        return results;
    }

    private static DirectShowVideoInput? Describe(System.Runtime.InteropServices.ComTypes.IMoniker moniker, System.Runtime.InteropServices.ComTypes.IBindCtx bindCtx)
    {
        // The display name is used twice: as the filter below and as the identifier stored in the
        // returned DirectShowVideoInput.
        moniker.GetDisplayName(bindCtx, null, out string displayName);
        if (string.IsNullOrEmpty(displayName))
        {
            return null;
        }

        // Only software-device monikers ("@device:sw:...") are included.
        if (!displayName.StartsWith("@device:sw:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var iid = IID_IPropertyBag;
        // Exceptions from binding or from the cast are not caught here; they propagate to
        // Enumerate's per-device catch, which skips the device.
        moniker.BindToStorage(bindCtx, null, ref iid, out var stg);
        var bag = (IPropertyBag)stg;
        try
        {
            // A device with no usable FriendlyName is dropped. DevicePath is optional and may be
            // passed on as null.
            string? friendlyName = ReadString(bag, "FriendlyName");
            if (string.IsNullOrEmpty(friendlyName))
            {
                return null;
            }

            string? devicePath = ReadString(bag, "DevicePath");
            return new DirectShowVideoInput(friendlyName, displayName, devicePath);
        }
        finally
        {
            Marshal.ReleaseComObject(bag);
        }
    }

    private static string? ReadString(IPropertyBag bag, string name)
    {
        // Returns null when Read fails (non-zero HRESULT), when the VARIANT is not a string, or
        // when the string is empty.
        var hr = bag.Read(name, out var value, IntPtr.Zero);
        return hr == 0 && value is string text && text.Length > 0 ? text : null;
    }

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);

    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig makes the HRESULT come back as an int instead of being thrown as an
        /// exception, which is why the caller compares hr with 0.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(
            [In] ref Guid pType,
            out System.Runtime.InteropServices.ComTypes.IEnumMoniker ppEnumMoniker,
            int dwFlags);
    }

    [ComImport]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
            [MarshalAs(UnmanagedType.Struct)] out object pVar,
            [In] nint pErrorLog);
    }
}
