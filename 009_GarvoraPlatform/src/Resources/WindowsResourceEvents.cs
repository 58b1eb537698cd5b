using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Garvora.Platform.Resources;

/// <summary>
/// <see cref="IWindowsResourceEvents"/> of a WPF application: sleep, resume and power changes and
/// display changes from <see cref="SystemEvents"/>, WPF's render tier, and the application's
/// activation for the foreground.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsResourceEvents : IWindowsResourceEvents, IDisposable
{
	private const int SmCMonitors = 80;

	private readonly Application _app;
	private volatile bool _foreground;

	/// <summary>Subscribes to the application and the system; Dispose ends both.</summary>
	public WindowsResourceEvents(Application app)
	{
		_app = app;
		_foreground = app.Windows.Cast<Window>().Any(w => w.IsActive);
		SystemEvents.PowerModeChanged += OnPowerModeChanged;
		SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
		RenderCapability.TierChanged += OnTierChanged;
		app.Activated += OnActivated;
		app.Deactivated += OnDeactivated;
	}

	public event Action? Suspending;
	public event Action? Resumed;
	public event Action? PowerChanged;
	public event Action? DisplayChanged;
	public event Action? RenderChanged;
	public event Action<bool>? ForegroundChanged;

	public bool Foreground => _foreground;

	/// <summary>WPF's render facts are read on the application's thread, whoever asks.</summary>
	public WindowsRenderFacts Render() => _app.Dispatcher.CheckAccess() ? Measure() : _app.Dispatcher.Invoke(Measure);

	private WindowsRenderFacts Measure()
	{
		var window = _app.MainWindow;
		double? scale = window is null ? null : VisualTreeHelper.GetDpi(window).DpiScaleX;
		long? viewport = window is null || scale is not { } s
			? null
			: (long)(window.ActualWidth * s * window.ActualHeight * s);
		// The tier sits in the high word of RenderCapability.Tier.
		return WindowsResourceRules.ClassifyRender(RenderCapability.Tier >> 16,
			RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly,
			scale, GetSystemMetrics(SmCMonitors), viewport);
	}

	private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
	{
		switch (e.Mode)
		{
			case PowerModes.Suspend: Suspending?.Invoke(); break;
			case PowerModes.Resume: Resumed?.Invoke(); break;
			case PowerModes.StatusChange: PowerChanged?.Invoke(); break;
		}
	}

	private void OnDisplaySettingsChanged(object? sender, EventArgs e) => DisplayChanged?.Invoke();

	private void OnTierChanged(object? sender, EventArgs e) => RenderChanged?.Invoke();

	private void OnActivated(object? sender, EventArgs e) => SetForeground(true);

	private void OnDeactivated(object? sender, EventArgs e) => SetForeground(false);

	private void SetForeground(bool foreground)
	{
		if (_foreground == foreground) return;
		_foreground = foreground;
		ForegroundChanged?.Invoke(foreground);
	}

	/// <summary>The system events are static: without this they would keep the instance alive.</summary>
	public void Dispose()
	{
		SystemEvents.PowerModeChanged -= OnPowerModeChanged;
		SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
		RenderCapability.TierChanged -= OnTierChanged;
		_app.Activated -= OnActivated;
		_app.Deactivated -= OnDeactivated;
	}

	[LibraryImport("user32.dll")]
	private static partial int GetSystemMetrics(int index);
}
