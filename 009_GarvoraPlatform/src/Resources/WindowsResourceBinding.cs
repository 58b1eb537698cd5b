using Garvora.Core.Resources;

namespace Garvora.Platform.Resources;

/// <summary>Подписка хоста <see cref="IWindowsResourceEvents"/> на график; программное сведение.</summary>
public static class WindowsResourceBinding
{
	/// <summary>Подписывает график на события хоста; возврат снимает все подписки.</summary>
	/// <param name="sampler">График окружения.</param>
	/// <param name="events">Хостовый источник событий.</param>
	public static IDisposable Bind(WindowsResourceSampler sampler, IWindowsResourceEvents events)
	{
		ArgumentNullException.ThrowIfNull(sampler);
		ArgumentNullException.ThrowIfNull(events);
		Action suspending = () => sampler.NotifySleep(true);
		Action resumed = () => sampler.NotifySleep(false);
		Action power = () => sampler.Kick("power");
		Action display = () =>
		{
			// A display change also counts as hotplug, so cached disk kinds are re-queried.
			sampler.Kick("hotplug");
			sampler.SetRender(events.Render());
		};
		Action render = () => sampler.SetRender(events.Render());
		// The same delegate instance is kept so the -= below removes exactly it.
		Action<bool> foreground = sampler.SetForeground;
		events.Suspending += suspending;
		events.Resumed += resumed;
		events.PowerChanged += power;
		events.DisplayChanged += display;
		events.RenderChanged += render;
		events.ForegroundChanged += foreground;
		// Снимки events.* на момент подписки: хозяин событий их уже знал до подписки, график на старте нет.
		sampler.SetRender(events.Render());
		sampler.SetForeground(events.Foreground);
		return new Unbind(() =>
		{
			events.Suspending -= suspending;
			events.Resumed -= resumed;
			events.PowerChanged -= power;
			events.DisplayChanged -= display;
			events.RenderChanged -= render;
			events.ForegroundChanged -= foreground;
		});
	    }

	private sealed class Unbind(Action undo) : IDisposable
	{
		private Action? _undo = undo;
		/// <summary>
		/// Exchange makes unsubscribing run once, even for repeated or concurrent Dispose.
		/// </summary>
		public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
	}
}
