namespace Garvora.Pos.Catalog;

using Garvora.Pos.SettingsSync;

/// <summary>`posView.settings` 한 벌을 읽은 결과(WU `PosSettingsRead`).</summary>
public sealed record PosSettingsRead(RereadStatus Status, string ETag = null, string UpdatedAt = null, string Text = null);
