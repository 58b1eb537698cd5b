namespace Garvora.Mail.UI.Core
{
    /// <summary>
    /// A key press, named platform-independently: a letter-ish key by name, and
    /// ctrl / shift / alt as written in commands ("ctrl+shift+a" would be Key "a").
    /// </summary>
    public readonly record struct MailKeyStroke(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false);

    /// <summary>Where the focus is: typing in a field, or in a composer.</summary>
    public readonly record struct MailKeyContext(bool InTextInput = false, bool ComposeOpen = false);
}
