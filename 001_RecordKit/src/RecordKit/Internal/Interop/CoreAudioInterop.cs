using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

/// <summary>The DEVICE_STATE_* values of mmdeviceapi.h.</summary>
internal enum AudioDeviceState : uint
{
    Active = 0x1,
    Disabled = 0x2,
    NotPresent = 0x4,
    Unplugged = 0x8,
}

[ComImport]
[Guid("A95664D2-9614-4F35-A746-DE8DB63617E6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMMDeviceEnumerator
{
    void EnumAudioEndpoints(EDataFlow dataFlow, AudioDeviceState dwStateMask, out nint ppDevices);

    void GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role, out IMMDevice ppEndpoint);

    void GetDevice([MarshalAs(UnmanagedType.LPWStr)] string pwstrId, out IMMDevice ppDevice);

    void RegisterEndpointNotificationCallback(nint pClient);

    void UnregisterEndpointNotificationCallback(nint pClient);
}

[ComImport]
[Guid("D666063F-1587-4E43-81F1-B948E807363F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMMDevice
{
    void Activate(ref Guid iid, CLSCTX dwClsCtx, nint pActivationParams, [MarshalAs(UnmanagedType.IUnknown)] out object ppInterface);

    void OpenPropertyStore(uint stgmAccess, out nint ppProperties);

    void GetId([MarshalAs(UnmanagedType.LPWStr)] out string ppstrId);

    void GetState(out AudioDeviceState pdwState);
}

/// <summary>Implemented by RecordKit; registered with <see cref="IMMDeviceEnumerator.RegisterEndpointNotificationCallback"/>.</summary>
[ComImport]
[Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMMNotificationClient
{
    void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, AudioDeviceState dwNewState);

    void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId);

    void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId);

    void OnDefaultDeviceChanged(EDataFlow flow, ERole role, [MarshalAs(UnmanagedType.LPWStr)] string? pwstrDefaultDeviceId);

    void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, PROPERTYKEY key);
}

[ComImport]
[Guid("5CDF2C82-841E-4546-9722-0CF74078229A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioEndpointVolume
{
    void RegisterControlChangeNotify(IAudioEndpointVolumeCallback pNotify);

    void UnregisterControlChangeNotify(IAudioEndpointVolumeCallback pNotify);

    void GetChannelCount(out uint pnChannelCount);

    void SetMasterVolumeLevel(float fLevelDB, ref Guid pguidEventContext);

    void SetMasterVolumeLevelScalar(float fLevel, ref Guid pguidEventContext);

    void GetMasterVolumeLevel(out float pfLevelDB);

    void GetMasterVolumeLevelScalar(out float pfLevel);

    void SetChannelVolumeLevel(uint nChannel, float fLevelDB, ref Guid pguidEventContext);

    void SetChannelVolumeLevelScalar(uint nChannel, float fLevel, ref Guid pguidEventContext);

    void GetChannelVolumeLevel(uint nChannel, out float pfLevelDB);

    void GetChannelVolumeLevelScalar(uint nChannel, out float pfLevel);

    void SetMute([MarshalAs(UnmanagedType.Bool)] bool bMute, ref Guid pguidEventContext);

    void GetMute([MarshalAs(UnmanagedType.Bool)] out bool pbMute);

    void GetVolumeStepInfo(out uint pnStep, out uint pnStepCount);

    void VolumeStepUp(ref Guid pguidEventContext);

    void VolumeStepDown(ref Guid pguidEventContext);

    void QueryHardwareSupport(out uint pdwHardwareSupportMask);

    void GetVolumeRange(out float pflVolumeMindB, out float pflVolumeMaxdB, out float pflVolumeIncrementdB);
}

/// <summary>Implemented by RecordKit; <c>pNotify</c> points to an <see cref="AUDIO_VOLUME_NOTIFICATION_DATA"/>.</summary>
[ComImport]
[Guid("657804FA-D6AD-4496-8A60-352752AF4F89")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioEndpointVolumeCallback
{
    void OnNotify(nint pNotify);
}

/// <summary>The fixed head of AUDIO_VOLUME_NOTIFICATION_DATA (afChannelVolumes has nChannels entries).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AUDIO_VOLUME_NOTIFICATION_DATA
{
    public Guid guidEventContext;
    public int bMuted;
    public float fMasterVolume;
    public uint nChannels;
    public float afChannelVolumes;
}
