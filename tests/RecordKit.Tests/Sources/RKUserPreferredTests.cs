using System.Diagnostics;
using Melrilia.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Sources;

namespace RecordKit.Tests.Sources;

public sealed class RKUserPreferredTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("rk-prefs-").FullName;
    private readonly SettingsService _store;
    private readonly RKUserPreferred _preferred;

    public RKUserPreferredTests()
    {
        // The file melrilia reads when LocalApplicationData ($XDG_DATA_HOME on Linux) is _dataHome.
        _store = new SettingsService(Path.Combine(_dataHome, "Melrilia", "settings.json"));
        var sources = new RKSources(null!, NullLoggerFactory.Instance, null!, null!, null!, null!, null!, 0);
        _preferred = new RKUserPreferred(_store, sources, NullLogger<RKUserPreferred>.Instance);
    }

    public void Dispose() => Directory.Delete(_dataHome, recursive: true);

    [Fact]
    public void NothingStored_ReadsNull()
    {
        Assert.Null(_store.ReadCameraIds());
        Assert.Null(_store.ReadMicrophoneIds());
        Assert.Null(_store.ReadDisplayPreferences());
        Assert.Empty(_preferred.CameraIds);
    }

    [Fact]
    public void Update_MovesToFront_RemovesDuplicates_CapsAtFive()
    {
        foreach (var id in new[] { "c1", "c2", "c1", "c3", "c4", "c5", "c6" })
            _preferred.UpdateCamera(id);
        _preferred.UpdateMicrophone("m1");
        _preferred.UpdateMicrophone("m2");
        _preferred.UpdateMicrophone("m1");

        Assert.Equal(["c6", "c5", "c4", "c3", "c1"], _store.ReadCameraIds());
        Assert.Equal(["m1", "m2"], _store.ReadMicrophoneIds());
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
    public void StoredLists_ShowInConfigList_AndConfigResetClearsThem()
    {
        _store.Set("cameraclock", "Auto");
        _preferred.UpdateCamera("c1");
        _preferred.UpdateCamera("c2");
        _preferred.UpdateMicrophone("m1");
        _preferred.UpdateDisplay(3, "S3");
        _preferred.UpdateDisplay(4, null);

        Assert.Equal(
            """
            cameraclock=Auto
            recentcameras=["c2","c1"]
            recentdisplays=[{"id":4,"serialNumber":null},{"id":3,"serialNumber":"S3"}]
            recentmicrophones=["m1"]
            """.ReplaceLineEndings(),
            RunMelrilia("config", "list"));

        RunMelrilia("config", "reset");

        Assert.Equal("", RunMelrilia("config", "list"));
        Assert.Null(_store.ReadCameraIds());
    }

    private string RunMelrilia(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(FindMelriliaDll());
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = _dataHome;

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"melrilia {string.Join(' ', args)} exited {process.ExitCode}: {error}");
        return output.TrimEnd('\r', '\n');
    }

    private static string FindMelriliaDll()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "melrilia.dll");
        if (File.Exists(beside)) return beside;
        // tests/RecordKit.Tests/bin/<Configuration>/<tfm>/ -> the Cli project's bin/<Configuration>/<tfm>/
        var tfmDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var repo = tfmDir.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(repo, "002_MelriliaCli", "src", "packages", "apps", "windows", "src", "Melrilia.Cli",
            "bin", tfmDir.Parent.Name, tfmDir.Name, "melrilia.dll");
    }
}
