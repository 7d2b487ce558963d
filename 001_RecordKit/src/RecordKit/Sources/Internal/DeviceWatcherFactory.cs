using Windows.Devices.Enumeration;

namespace RecordKit.Sources.Internal;

internal interface IDeviceWatcherFactory
{
    DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties);
}

internal sealed class DeviceWatcherFactory : IDeviceWatcherFactory
{
    public DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties) =>
        DeviceInformation.CreateWatcher(aqsFilter, additionalProperties);
}
