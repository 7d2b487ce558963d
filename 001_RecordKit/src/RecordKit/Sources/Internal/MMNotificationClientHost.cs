using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

namespace RecordKit.Sources.Internal;

internal interface IMMNotificationClientObserver
{
    void OnDefaultDeviceChanged(string defaultId);

    void OnDeviceStateChanged(string deviceId, AudioDeviceState newState);
}

internal interface IMMNotificationClientHost
{
    void Subscribe(IMMNotificationClientObserver observer);
}

/// <summary>
/// Core Audio endpoint notifications, passed on with DeviceInformation ids. A subscription lasts
/// for the host's lifetime.
/// </summary>
internal sealed class MMNotificationClientHost : IMMNotificationClientHost
{
    // A DeviceInformation id of an audio endpoint is \\?\SWD#MMDEVAPI#<endpoint id>#<interface class>.
    private const string DeviceInformationPrefix = @"\\?\SWD#MMDEVAPI#";
    private const string DEVINTERFACE_AUDIO_CAPTURE = "{2eef81be-33fa-4800-9670-1cd474972c3f}";
    private const string DEVINTERFACE_AUDIO_RENDER = "{e6327cad-dcec-4949-ae8a-991e976a79d2}";
    private const string CaptureEndpointPrefix = "{0.0.1.";

    private readonly IMMDeviceEnumerator _enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();

    public void Subscribe(IMMNotificationClientObserver observer)
    {
        var clientUnk = Marshal.GetComInterfaceForObject(new NotificationClient(observer), typeof(IMMNotificationClient)); // AddRef
        try
        {
            _enumerator.RegisterEndpointNotificationCallback(clientUnk);
        }
        catch
        {
            Marshal.Release(clientUnk);
            throw;
        }
    }

    internal static string ToDeviceInformationId(string endpointId) =>
        DeviceInformationPrefix + endpointId + "#" +
        (endpointId.StartsWith(CaptureEndpointPrefix, StringComparison.Ordinal) ? DEVINTERFACE_AUDIO_CAPTURE : DEVINTERFACE_AUDIO_RENDER);

    private sealed class NotificationClient : IMMNotificationClient
    {
        private readonly IMMNotificationClientObserver _observer;

        public NotificationClient(IMMNotificationClientObserver observer) { _observer = observer; }

        public void OnDeviceStateChanged(string pwstrDeviceId, AudioDeviceState dwNewState) =>
            _observer.OnDeviceStateChanged(ToDeviceInformationId(pwstrDeviceId), dwNewState);

        public void OnDefaultDeviceChanged(EDataFlow flow, ERole role, string? pwstrDefaultDeviceId)
        {
            if (flow != EDataFlow.eCapture || role != ERole.eConsole) return;
            // No id: no capture endpoint is the default any more.
            _observer.OnDefaultDeviceChanged(pwstrDefaultDeviceId is null ? "" : ToDeviceInformationId(pwstrDefaultDeviceId));
        }

        // Additions and removals reach the observer as state changes and DeviceWatcher events.
        public void OnDeviceAdded(string pwstrDeviceId) { }

        public void OnDeviceRemoved(string pwstrDeviceId) { }

        public void OnPropertyValueChanged(string pwstrDeviceId, PROPERTYKEY key) { }
    }
}
