namespace RecordKit.Sources.Internal;

/// <summary>Lists every top-level window.</summary>
internal interface IWindowEnumerator
{
    IReadOnlyList<RawWindow> Enumerate();
}
