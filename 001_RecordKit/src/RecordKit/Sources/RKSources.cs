using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using RecordKit.Sources.Internal;

namespace RecordKit.Sources;

/// <summary>
/// The Sources hub (standalone): hardware and window sources, enumerable at any time and
/// observable.
/// </summary>
public sealed class RKSources : IDisposable
{
	private readonly CameraDiscovery _cameras;
	private readonly MicrophoneDiscovery _microphones;
	private readonly DisplayDiscovery _displays;
	private readonly WindowDiscovery _windows;
	private readonly ILogger<RKSources> _logger;

	/// <summary>
	/// The camera source.
	/// </summary>
	public RKSource<string, RKCamera> Cameras => _cameras.Source;

	/// <summary>
	/// The microphone source.
	/// </summary>
	public RKSource<string, RKMicrophone> Microphones => _microphones.Source;

	/// <summary>
	/// The display source.
	/// </summary>
	public RKSource<ulong, RKDisplay> Displays => _displays.Source;

	/// <summary>
	/// The window source.
	/// </summary>
	public RKSource<WindowKey, RKWindow> Windows => _windows.Source;

	/// <summary>
	/// Every platform boundary arrives as an interface. CreateForApp is the public path and
	/// supplies the concrete implementations.
	/// </summary>
	internal RKSources(
		DispatcherQueue dispatcher,
		ILoggerFactory loggerFactory,
		IDeviceWatcherFactory deviceWatcherFactory,
		IMMNotificationClientHost mmNotificationClientHost,
		IAudioEndpointVolumeHost audioEndpointVolumeHost,
		IWindowSubclassHost windowSubclassHost,
		IWindowEnumerator windowEnumerator,
		nint mainWindowHwnd)
	{
		_logger = loggerFactory.CreateLogger<RKSources>();
		// All four discoveries share one dispatcher, so their collection mutations are serialised
		// on the same queue.
		_cameras = new CameraDiscovery(dispatcher, loggerFactory.CreateLogger<CameraDiscovery>(), deviceWatcherFactory);
		_microphones = new MicrophoneDiscovery(dispatcher, loggerFactory.CreateLogger<MicrophoneDiscovery>(), deviceWatcherFactory, mmNotificationClientHost, audioEndpointVolumeHost);
		_displays = new DisplayDiscovery(dispatcher, loggerFactory.CreateLogger<DisplayDiscovery>(), windowSubclassHost, mainWindowHwnd);
		_windows = new WindowDiscovery(dispatcher, loggerFactory.CreateLogger<WindowDiscovery>(), windowEnumerator);
	}

	/// <summary>
	/// Re-enumerates the standalone window set on demand.
	/// </summary>
	internal void RefreshWindows() => _windows.Refresh();

	/// <summary>
	/// The duration of the most recent standalone window-list refresh.
	/// </summary>
	internal TimeSpan LastWindowRefreshDuration => _windows.LastRefreshDuration;

	/// <summary>
	/// Creates the Sources hub for the app's own standalone lifecycle.
	/// </summary>
	/// <param name="dispatcher">DispatcherQueue that serialises observable-collection mutations.</param>
	/// <param name="loggerFactory">Sub-logger provider; each discovery class gets its own typed logger.</param>
	/// <param name="mainWindowHwnd">The main window's HWND.</param>
	public static RKSources CreateForApp(DispatcherQueue dispatcher, ILoggerFactory loggerFactory, nint mainWindowHwnd)
	{
		var mmNotificationClientHost = new MMNotificationClientHost();
		var audioEndpointVolumeHost = new AudioEndpointVolumeHost();
		return new RKSources(dispatcher, loggerFactory, new DeviceWatcherFactory(), mmNotificationClientHost, audioEndpointVolumeHost, new ComctlWindowSubclassHost(), new Win32WindowEnumerator(), mainWindowHwnd);
	}

	/// <summary>
	/// Initialises camera, microphone, display and window discovery concurrently, logging — rather than
	/// propagating — any individual failure: one source type failing to discover never prevents
	/// the others.
	/// </summary>
	public async Task InitializeAsync(CancellationToken ct = default)
	{
		// WhenAll returns results in argument order, so indices 0 to 3 below stand for cameras,
		// microphones, displays and windows. Reordering these calls requires reordering the log
		// arguments too.
		var initResults = await Task.WhenAll(
			SafeInitAsync(_cameras.InitializeAsync, "cameras", ct),
			SafeInitAsync(_microphones.InitializeAsync, "microphones", ct),
			SafeInitAsync(_displays.InitializeAsync, "displays", ct),
			SafeInitAsync(_windows.InitializeAsync, "windows", ct));

		// Reached even when sources failed, because SafeInitAsync turns failures into false. A
		// failed source's Current list stays empty and still usable.
		_logger.LogInformation("RKSources initialised: cameras={C}, microphones={M}, displays={D}, windows={W}",
			initResults[0] ? "ok" : "failed",
			initResults[1] ? "ok" : "failed",
			initResults[2] ? "ok" : "failed",
			initResults[3] ? "ok" : "failed");
	}

	private async Task<bool> SafeInitAsync(Func<CancellationToken, Task> init, string name, CancellationToken ct)
	{
		// Only an OperationCanceledException raised while ct is cancelled propagates, making
		// WhenAll end without the summary log. A cancellation from any other token counts as an
		// ordinary failure and is logged.
		try
		{
			await init(ct);
			return true;
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			_logger.LogWarning(ex, "Discovery init for {Source} failed; source remains empty", name);
			return false;
		}
	}

	/// <summary>
	/// Disposes all discovery instances.
	/// </summary>
	public void Dispose()
	{
		_cameras.Dispose();
		_microphones.Dispose();
		_displays.Dispose();
		_windows.Dispose();
	}
}
