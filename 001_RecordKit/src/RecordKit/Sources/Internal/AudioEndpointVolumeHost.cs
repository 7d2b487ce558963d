using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

namespace RecordKit.Sources.Internal;

internal interface IAudioEndpointVolumeHost
{
    IDisposable Subscribe(string deviceId, Action<bool> onMuteChanged);

    bool GetMute(string deviceId);
}

/// <summary>
/// Mute state of audio endpoints through IAudioEndpointVolume; ids are DeviceInformation ids.
/// </summary>
internal sealed class AudioEndpointVolumeHost : IAudioEndpointVolumeHost
{
    private readonly IMMDeviceEnumerator _enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();

    public IDisposable Subscribe(string deviceId, Action<bool> onMuteChanged)
    {
        var volume = Activate(deviceId);
        var callback = new VolumeCallback(onMuteChanged);
        volume.RegisterControlChangeNotify(callback);
        return new Subscription(volume, callback);
    }

    public bool GetMute(string deviceId)
    {
        var volume = Activate(deviceId);
        try
        {
            volume.GetMute(out bool muted);
            return muted;
        }
        finally
        {
            Marshal.ReleaseComObject(volume);
        }
    }

    private IAudioEndpointVolume Activate(string deviceId)
    {
        _enumerator.GetDevice(EndpointNameReader.EndpointIdOf(deviceId), out var device);
        var iid = typeof(IAudioEndpointVolume).GUID;
        device.Activate(ref iid, CLSCTX.CLSCTX_ALL, 0, out var volume);
        return (IAudioEndpointVolume)volume;
    }

    private sealed class VolumeCallback : IAudioEndpointVolumeCallback
    {
        private readonly Action<bool> _onMuteChanged;

        public VolumeCallback(Action<bool> onMuteChanged) { _onMuteChanged = onMuteChanged; }

        public void OnNotify(nint pNotify)
        {
            var data = Marshal.PtrToStructure<AUDIO_VOLUME_NOTIFICATION_DATA>(pNotify);
            _onMuteChanged(data.bMuted != 0);
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly IAudioEndpointVolume _volume;
        private readonly VolumeCallback _callback;

        public Subscription(IAudioEndpointVolume volume, VolumeCallback callback)
        {
            _volume = volume;
            _callback = callback;
        }

        public void Dispose()
        {
            try
            {
                _volume.UnregisterControlChangeNotify(_callback);
            }
            catch (COMException)
            {
                // The endpoint is already gone; so is its registration.
            }
            Marshal.ReleaseComObject(_volume);
        }
    }
}
