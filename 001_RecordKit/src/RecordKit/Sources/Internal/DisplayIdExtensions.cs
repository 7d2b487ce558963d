using Microsoft.UI;

namespace RecordKit.Sources.Internal;

/// <summary>Converts between <see cref="RKDisplay.Id"/> and WinAppSDK's <see cref="DisplayId"/>.</summary>
internal static class DisplayIdExtensions
{
    public static ulong ToRKDisplayId(this DisplayId id) => id.Value;

    public static DisplayId ToMicrosoftUi(this ulong id) => new(id);
}
