using Melrilia.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Sources;
using RecordKit.Tests.Cli;

namespace RecordKit.Tests.Sources;

public sealed class RKUserPreferredTests : IDisposable
{
    private readonly MelriliaProgram _melrilia = new();
    private readonly SettingsService _store;
    private readonly RKUserPreferred _preferred;

    public RKUserPreferredTests()
    {
        // The file the melrilia program reads.
        _store = new SettingsService(_melrilia.SettingsFile);
        var sources = new RKSources(null!, NullLoggerFactory.Instance, null!, null!, null!, null!, null!, 0);
        _preferred = new RKUserPreferred(_store, sources, NullLogger<RKUserPreferred>.Instance);
    }

    public void Dispose() => _melrilia.Dispose();

    [Fact]
    public void Update_MovesToFront_RemovesDuplicates_CapsAtFive()
    {
        foreach (var id in new[] { "c1", "c2", "c1", "c3", "c4", "c5", "c6" })
            _preferred.UpdateCamera(id);

        Assert.Equal(["c6", "c5", "c4", "c3", "c1"], _store.ReadCameraIds());
    }

    [Fact]
    public void UpdateDisplay_DropsSameIdOrSerial_KeepsNullSerials()
    {
        _preferred.UpdateDisplay(1, "S1");
        _preferred.UpdateDisplay(2, "S2");
        _preferred.UpdateDisplay(3, null);
        _preferred.UpdateDisplay(4, null);
        _preferred.UpdateDisplay(5, "S1"); // same monitor under a new id
        _preferred.UpdateDisplay(2, "S9"); // same id

        Assert.Equal(
            [new DisplayPreference(2, "S9"), new DisplayPreference(5, "S1"), new DisplayPreference(4, null), new DisplayPreference(3, null)],
            _store.ReadDisplayPreferences());
    }

    [Fact]
    public void Reset_ClearsOnlyThatKind()
    {
        _preferred.UpdateFromUsedDevices("c1", "m1", new DisplayPreference(7, "S7"));

        _preferred.Reset(SourceKind.Camera);

        Assert.Empty(_preferred.CameraIds);
        Assert.Equal(["m1"], _preferred.MicrophoneIds);
        Assert.Equal([new DisplayPreference(7, "S7")], _preferred.DisplayPreferences);
    }

    [Fact]
    public void StoredLists_ShowInConfigList()
    {
        _store.Set("cameraclock", "ArrivalTick");
        _preferred.UpdateCamera("c1");
        _preferred.UpdateCamera("c2");
        _preferred.UpdateMicrophone("m1");
        _preferred.UpdateDisplay(3, "S3");
        _preferred.UpdateDisplay(4, null);

        Assert.Equal(
            """
            cameraclock=ArrivalTick
            recentcameras=["c2","c1"]
            recentdisplays=[{"id":4,"serialNumber":null},{"id":3,"serialNumber":"S3"}]
            recentmicrophones=["m1"]
            """.ReplaceLineEndings(),
            _melrilia.Run("config", "list").Output);
    }
}
