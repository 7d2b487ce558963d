using System.Runtime.InteropServices;
using RecordKit.Sources.Internal;

namespace RecordKit.Internal.Interop;

/// <summary>
/// Reads an audio endpoint's Core Audio id and friendly name from its DeviceInformation id
/// (<c>\\?\SWD#MMDEVAPI#{0.0.1.00000000}.{guid}#{interface class}</c>).
/// </summary>
internal static class EndpointNameReader
{
    private const string MmDevApiPrefix = @"\\?\SWD#MMDEVAPI#";
    private const uint STGM_READ = 0;
    private static readonly PROPERTYKEY PKEY_Device_FriendlyName = new(new Guid("a45c254e-df1c-4efd-8020-67d146a850e0"), 14);

    public static (string? FriendlyName, string Endpoint) Read(string deviceId)
    {
        var endpoint = EndpointIdOf(deviceId);
        return (ReadFriendlyName(endpoint), endpoint);
    }

    /// <summary>The Core Audio endpoint id inside a DeviceInformation id; any other id comes back unchanged.</summary>
    internal static string EndpointIdOf(string deviceId)
    {
        if (!deviceId.StartsWith(MmDevApiPrefix, StringComparison.OrdinalIgnoreCase))
            return deviceId;
        var rest = deviceId[MmDevApiPrefix.Length..];
        int end = rest.IndexOf('#');
        return end < 0 ? rest : rest[..end];
    }

    private static string? ReadFriendlyName(string endpoint)
    {
        nint storeUnk = 0;
        try
        {
            var enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
            enumerator.GetDevice(endpoint, out var device);
            device.OpenPropertyStore(STGM_READ, out storeUnk);
            var store = (IPropertyStore)Marshal.GetObjectForIUnknown(storeUnk);
            var key = PKEY_Device_FriendlyName;
            store.GetValue(ref key, out var value);
            try
            {
                return value.vt == PROPVARIANT.VT_LPWSTR ? Marshal.PtrToStringUni(value.pointerValue) : null;
            }
            finally
            {
                PropVariantInterop.PropVariantClear(ref value);
            }
        }
        catch (COMException)
        {
            // The endpoint is gone or has no property store: no friendly name.
            return null;
        }
        finally
        {
            if (storeUnk != 0) Marshal.Release(storeUnk);
        }
    }
}
