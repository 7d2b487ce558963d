using System.IO.Compression;
using System.Text;
using RecordKit.Recorders.Input;

namespace RecordKit.Tests.Input;

public sealed class RecordedMouseEventConverterTests : IDisposable
{
    // An rkinput dump as InputCaptureSession writes it: times in recording seconds,
    // mouse coordinates normalized to the video frame.
    private const string InputJson = """
        [
          {"$type":"mouse","Time":0.1,"MouseEventType":"moved","Button":null,"X":0.5,"Y":0.25,"TargetsCurrentProcess":false,"CursorType":"arrow"},
          {"$type":"mouse","Time":0.2,"MouseEventType":"cursorChanged","Button":null,"X":0.5,"Y":0.25,"TargetsCurrentProcess":false,"CursorType":"iBeam"},
          {"$type":"mouse","Time":0.3,"MouseEventType":"down","Button":"primary","X":0.5,"Y":0.25,"TargetsCurrentProcess":true,"CursorType":"iBeam"},
          {"$type":"mouse","Time":0.4,"MouseEventType":"dragged","Button":"primary","X":0.75,"Y":0.5,"TargetsCurrentProcess":false,"CursorType":"iBeam"},
          {"$type":"mouse","Time":0.5,"MouseEventType":"up","Button":"primary","X":0.75,"Y":0.5,"TargetsCurrentProcess":true,"CursorType":"arrow"},
          {"$type":"mouse","Time":0.6,"MouseEventType":"down","Button":"center","X":0.75,"Y":0.5,"TargetsCurrentProcess":true,"CursorType":"arrow"},
          {"$type":"modifiersChanged","Time":1.0,"Modifiers":["shift"]},
          {"$type":"keyboard","Time":1.1,"KeyboardEventType":"down","KeyType":"character","Characters":"A","Modifiers":["shift"],"TargetsCurrentProcess":false},
          {"$type":"typedWithModifiers","Time":1.1},
          {"$type":"keyboard","Time":1.2,"KeyboardEventType":"up","KeyType":"character","Characters":"A","Modifiers":["shift"],"TargetsCurrentProcess":false},
          {"$type":"modifiersChanged","Time":1.3,"Modifiers":[]},
          {"$type":"modifiersChanged","Time":2.0,"Modifiers":["control"]},
          {"$type":"keyboard","Time":2.1,"KeyboardEventType":"down","KeyType":"character","Characters":"\u0003","Modifiers":["control"],"TargetsCurrentProcess":false},
          {"$type":"modifiersChanged","Time":2.2,"Modifiers":[]}
        ]
        """;

    private readonly string _dir = Directory.CreateTempSubdirectory("rk-input-").FullName;
    private readonly string _inputJson;

    public RecordedMouseEventConverterTests()
    {
        _inputJson = Path.Combine(_dir, "input.rkinput.json");
        File.WriteAllText(_inputJson, InputJson);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void MouseEventsAreVideoPixelsWithButtonsAndLocalFlag()
    {
        var (mouseCount, _) = RecordedMouseEventConverter.Convert(_inputJson, 1920, 1080, _dir, recordMouse: true, KeystrokeMode.Off);

        // The move at 0.1 and the cursor change at 0.2 are the same sample: only the last is kept.
        Assert.Equal(5, mouseCount);
        Assert.Equal(
            "[" +
            """{"timestamp":200,"x":960,"y":270,"buttonpressed":null,"islocalevent":false,"cursor":"iBeam"},""" +
            """{"timestamp":300,"x":960,"y":270,"buttonpressed":"left","islocalevent":true,"cursor":"iBeam"},""" +
            """{"timestamp":400,"x":1440,"y":540,"buttonpressed":"left","islocalevent":false,"cursor":"iBeam"},""" +
            """{"timestamp":500,"x":1440,"y":540,"buttonpressed":null,"islocalevent":false,"cursor":"arrow"},""" +
            """{"timestamp":600,"x":1440,"y":540,"buttonpressed":"other","islocalevent":true,"cursor":"arrow"}""" +
            "]",
            ReadGzip(RecordedMouseEventConverter.MouseEventsFileName));
    }

    [Fact]
    public void MouseEventsAreEmptyWhenMouseIsNotRecorded()
    {
        RecordedMouseEventConverter.Convert(_inputJson, 1920, 1080, _dir, recordMouse: false, KeystrokeMode.AllKeys);

        Assert.Equal("[]", ReadGzip(RecordedMouseEventConverter.MouseEventsFileName));
    }

    [Theory]
    [InlineData(KeystrokeMode.Off, new string[0])]
    [InlineData(KeystrokeMode.AllKeys, new[]
    {
        """{"timestamp":1000,"type":"modifiersChanged","modifiers":["shift"]}""",
        """{"timestamp":1100,"type":"down","keyType":"character","characters":"A","modifiers":["shift"]}""",
        """{"timestamp":1200,"type":"up","keyType":"character","characters":"A","modifiers":["shift"]}""",
        """{"timestamp":1300,"type":"modifiersChanged","modifiers":[]}""",
        """{"timestamp":2000,"type":"modifiersChanged","modifiers":["control"]}""",
        """{"timestamp":2100,"type":"down","keyType":"character","characters":"\u0003","modifiers":["control"]}""",
        """{"timestamp":2200,"type":"modifiersChanged","modifiers":[]}""",
    })]
    // Typed text loses its characters and the shift press it was typed in; the shortcut stays.
    [InlineData(KeystrokeMode.ShortcutsOnly, new[]
    {
        """{"timestamp":1100,"type":"down","keyType":"character","modifiers":["shift"]}""",
        """{"timestamp":1200,"type":"up","keyType":"character","modifiers":["shift"]}""",
        """{"timestamp":2000,"type":"modifiersChanged","modifiers":["control"]}""",
        """{"timestamp":2100,"type":"down","keyType":"character","characters":"\u0003","modifiers":["control"]}""",
        """{"timestamp":2200,"type":"modifiersChanged","modifiers":[]}""",
    })]
    public void KeypressesHaveHeaderAndOneEventPerLine(KeystrokeMode mode, string[] expectedLines)
    {
        var (_, keyCount) = RecordedMouseEventConverter.Convert(_inputJson, 1920, 1080, _dir, recordMouse: true, mode);

        Assert.Equal(expectedLines.Length, keyCount);
        var expected = new StringBuilder("""{"version":2,"platform":"windows"}""").Append('\n');
        foreach (var line in expectedLines) expected.Append(line).Append('\n');
        Assert.Equal(expected.ToString(), ReadGzip(RecordedMouseEventConverter.KeypressesFileName));
    }

    private string ReadGzip(string fileName)
    {
        using var gz = new GZipStream(File.OpenRead(Path.Combine(_dir, fileName)), CompressionMode.Decompress);
        using var reader = new StreamReader(gz);
        return reader.ReadToEnd();
    }
}
