namespace Garvora.Mail.UI.Screens;

/// <summary>
/// Supplies an inline part of the mail document by its index. The screen lends
/// its decoded parts per render.
/// </summary>
public delegate Task<(string File, string ContentType)?> MailInlineSource(int index);
