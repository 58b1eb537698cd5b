namespace Garvora.Sync;

public sealed record SyncBanner(string Text, SyncBannerTone Tone) {
	/// <summary>
	/// Auth/Failed/Uncertain first because they are the ones the client can't
	/// make go away by itself; Waiting is just "later".
	/// </summary>
	public static SyncBanner? From(SyncStatus s, SyncStrings strings) {
		// The sign-in message shows only when something is actually waiting to be sent.
		if (s.AuthRequired && s.Waiting > 0) return new(strings.AuthRequired,SyncBannerTone.Error);
		// Checked in this order, so only the most urgent condition reaches the banner; returns
		// null when nothing needs attention.
		if (s.Failed>0)             return new(strings.Count(strings.Failed,s.Failed),             SyncBannerTone.Error);
		if (s.UncertainFinancial>0) return new(strings.Count(strings.CheckingPayment,s.UncertainFinancial),SyncBannerTone.Warning);
		if (s.Waiting>0)            return new(strings.Count(strings.Waiting,s.Waiting),           SyncBannerTone.Info);
		return null;
	}
}
