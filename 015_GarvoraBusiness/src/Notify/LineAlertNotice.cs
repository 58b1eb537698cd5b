using System.Collections.Generic;

namespace Garvora.Business.Notify;

/// <summary>
/// Business-wide notice delivered to every staff member's LINE: a new
/// reservation or a new order (PRD §8.4 "Critical alerts"). Platform-agnostic —
/// Garvora.Business.Connect renders it as a Flex message and pushes it through
/// the LINE Messaging API (FR-C-300, FR-C-301, FR-C-303).
///
/// The layered notification system wants exactly this shape: one business
/// event (<c>reservation.created</c>, <c>orders.placed</c>) presented across
/// every layer, with <c>Title</c>/<c>Body</c> being the same words the shop's
/// customers see on their own push/email notifications — so a changed
/// template (<c>catalog.notify</c>) reads consistently in every channel.
/// <c>LineAlertPush</c> may still override Title/Body with LINE's own
/// "เปิดใน Garvora" wording.
/// </summary>
/// <param name="Title">"รายการจอง/ใหม่", "ออเดอร์ใหม่", ...</param>
/// <param name="Body">แสดงสรุปการเปลี่ยนแปลง (รายการ, เวลา)</param>
/// <param name="AdminPath">admin path where appropriate.</param>
/// <param name="CollapseKey">
/// Lets staff push channel "update" an existing message rather than stack
/// many (FR-C-301).
/// </param>
public sealed record LineAlertNotice(
    string Title,
    string Body,
    string AdminPath,
    string CollapseKey,
    IReadOnlyDictionary<string, string> LaunchData);
