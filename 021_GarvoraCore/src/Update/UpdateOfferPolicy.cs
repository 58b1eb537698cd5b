/*
 * Decides when to look for a published update and whether to offer it. A newer published version
 * is hidden while it is blocked, or snoozed for less than 24 hours, unless the check is Manual.
 * Otherwise Free chooses between Offer and Wait.
 */
namespace Garvora.Core.Update;

public sealed record UpdateOfferInput(
    string Current,
    string? Published,
    string? Blocked,
    string? SnoozedVersion,
    DateTimeOffset? SnoozedAt,
    DateTimeOffset Now,
    bool Free,
    bool Manual = false);

public static class UpdateOfferPolicy
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan SnoozeFor = TimeSpan.FromHours(24);
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);

    /// 마지막 확인이 없으면 앱 켜진 뒤 첫 확인까지의 유예(<see cref="FirstCheckDelay"/>)가 지났을 때,
    /// 있으면 마지막 확인으로부터 CheckInterval이 지났을 때 목록을 한 번 본다.
    /// 시계가 뒤로 간 것도 검사한다.
    public static bool CheckDue(DateTimeOffset startedAt, DateTimeOffset? lastCheck, DateTimeOffset now)
    {
        if (lastCheck is not { } last) return now - startedAt >= FirstCheckDelay;
        // A clock that moved backwards also counts as due.
        return now - last is var elapsed && (elapsed >= CheckInterval || now < last);
    }

    public static UpdateOfferDecision Decide(UpdateOfferInput i)
    {
        if (i.Published is null || !AppVersion.IsNewer(i.Published, i.Current)) return UpdateOfferDecision.None;
        if (!i.Manual)
        {
            if (i.Blocked is not null && AppVersion.Same(i.Blocked, i.Published)) return UpdateOfferDecision.None;
            // A negative delta, from a clock set back, ends the snooze instead of extending it.
            if (i.SnoozedAt is { } at && i.SnoozedVersion is not null
                && AppVersion.Same(i.SnoozedVersion, i.Published)
                && i.Now - at is var delta && delta >= TimeSpan.Zero && delta < SnoozeFor)
                return UpdateOfferDecision.None;
        }
        return i.Free ? UpdateOfferDecision.Offer : UpdateOfferDecision.Wait;
    }
}
