namespace Garvora.Platform.Notifications;

/// <summary>Кнопка баннера: действие и текст кнопки.</summary>
public sealed record NotificationButton(string Action, string Label);
