using System.Diagnostics;

namespace RecordKit.Tests.Cli;

/// <summary>Runs the built <c>melrilia</c> program as a user does, with its data folder in a temporary directory.</summary>
internal sealed class MelriliaProgram : IDisposable
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("melrilia-test-").FullName;

    /// <summary>Where SettingsService keeps settings.json for this data folder.</summary>
    public string SettingsFile => Path.Combine(DataFolder, "Melrilia", "settings.json");

    public (int ExitCode, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "melrilia.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        // LocalApplicationData is $XDG_DATA_HOME off Windows (and %LOCALAPPDATA% on it).
        start.Environment["XDG_DATA_HOME"] = DataFolder;
        start.Environment["LOCALAPPDATA"] = DataFolder;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.TrimEnd('\r', '\n'));
    }

    public void Dispose() => Directory.Delete(DataFolder, recursive: true);
}
