namespace RecordKit.Sources;

/// <summary>One source kind's discovery: fills <see cref="Source"/> and keeps it current.</summary>
internal interface ISourceDiscovery<TKey, T> where T : class
{
    RKSource<TKey, T> Source { get; }

    Task InitializeAsync(CancellationToken ct = default);
}
