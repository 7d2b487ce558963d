using System.Text.Json.Nodes;

namespace RecordKit.Tests.Cli;

public class ConfigCommandTests
{
    private const string Usage = "Usage: melrilia config <list|get|set|delete|reset|path> [key] [value]";

    [Fact]
    public void EachVerbWorksOnTheSettingsFile()
    {
        using var melrilia = new MelriliaProgram();

        Assert.Equal((0, melrilia.SettingsFile), melrilia.Run("config", "path"));
        Assert.Equal((0, ""), melrilia.Run("config", "list"));
        Assert.False(File.Exists(melrilia.SettingsFile));

        Assert.Equal((0, "cameraclock=DeviceSystemRelative"), melrilia.Run("config", "set", "cameraclock", "DeviceSystemRelative"));
        Assert.Equal((0, "theme=dark"), melrilia.Run("config", "set", "theme", "dark"));
        Assert.Equal("DeviceSystemRelative", JsonNode.Parse(File.ReadAllText(melrilia.SettingsFile))!["cameraclock"]!.GetValue<string>());
        Assert.Equal((0, "DeviceSystemRelative"), melrilia.Run("config", "get", "cameraclock"));
        Assert.Equal((0, $"cameraclock=DeviceSystemRelative{Environment.NewLine}theme=dark"), melrilia.Run("config", "list"));

        Assert.Equal((0, "cameraclock"), melrilia.Run("config", "delete", "cameraclock"));
        Assert.Equal((0, ""), melrilia.Run("config", "get", "cameraclock"));
        Assert.Equal((0, "theme=dark"), melrilia.Run("config", "list"));

        Assert.Equal((0, melrilia.SettingsFile), melrilia.Run("config", "reset"));
        Assert.False(File.Exists(melrilia.SettingsFile));
        Assert.Equal((0, ""), melrilia.Run("config", "list"));
    }

    [Fact]
    public void ResetBeforeAnySettingPrintsThePath()
    {
        using var melrilia = new MelriliaProgram();

        Assert.Equal((0, melrilia.SettingsFile), melrilia.Run("config", "reset"));
    }

    [Theory]
    [InlineData("config")]
    [InlineData("config", "get")]
    [InlineData("settings", "list")]
    public void MalformedCallPrintsUsageAndFails(params string[] args)
    {
        using var melrilia = new MelriliaProgram();

        Assert.Equal((1, Usage), melrilia.Run(args));
    }
}
