using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>
/// Кастомный диалог подтверждения без chrome окна и для безвозвратных действий.
/// Оверлей открывает <see cref="DialogHost"/>; сам диалог только спрашивает.
/// </summary>
[TemplatePart(Name = "PART_Primary", Type = typeof(Button))]
[TemplatePart(Name = "PART_Secondary", Type = typeof(Button))]
[TemplatePart(Name = "PART_Close", Type = typeof(Button))]
public class GarvoraDialog : ContentControl
{
    /// <summary>
    /// Title is the automation name unless one is set explicitly.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(GarvoraDialog),
            new PropertyMetadata(""));

    public static readonly DependencyProperty PrimaryTextProperty =
        DependencyProperty.Register(nameof(PrimaryText), typeof(string), typeof(GarvoraDialog),
            new PropertyMetadata(null, (d, _) => ((GarvoraDialog)d).RefreshTexts()));

    public static readonly DependencyProperty SecondaryTextProperty =
        DependencyProperty.Register(nameof(SecondaryText), typeof(string), typeof(GarvoraDialog),
            new PropertyMetadata(null, (d, _) => ((GarvoraDialog)d).RefreshTexts()));

    public static readonly DependencyProperty ShowSecondaryProperty =
        DependencyProperty.Register(nameof(ShowSecondary), typeof(bool), typeof(GarvoraDialog),
            new PropertyMetadata(true));

    public static readonly DependencyProperty IsDestructiveProperty =
        DependencyProperty.Register(nameof(IsDestructive), typeof(bool), typeof(GarvoraDialog),
            new PropertyMetadata(false, (d, _) => ((GarvoraDialog)d).StylePrimary()));

    public static readonly DependencyProperty IsPrimaryEnabledProperty =
        DependencyProperty.Register(nameof(IsPrimaryEnabled), typeof(bool), typeof(GarvoraDialog),
            new PropertyMetadata(true));

    public static readonly DependencyProperty CloseOnBackdropProperty =
        DependencyProperty.Register(nameof(CloseOnBackdrop), typeof(bool), typeof(GarvoraDialog),
            new PropertyMetadata(true));

    /// <summary>
    /// Подпись основной кнопки на текущем языке: <c>PrimaryText</c> если задан, иначе
    /// переведённое «OK». Только чтение — задают <see cref="PrimaryText"/>.
    /// </summary>
    private static readonly DependencyPropertyKey PrimaryLabelKey =
        DependencyProperty.RegisterReadOnly(nameof(PrimaryLabel), typeof(string), typeof(GarvoraDialog),
            new PropertyMetadata(""));
    public static readonly DependencyProperty PrimaryLabelProperty = PrimaryLabelKey.DependencyProperty;

    /// <summary>Подпись дополнительной кнопки: <c>SecondaryText</c> либо переведённое «Cancel».</summary>
    private static readonly DependencyPropertyKey SecondaryLabelKey =
        DependencyProperty.RegisterReadOnly(nameof(SecondaryLabel), typeof(string), typeof(GarvoraDialog),
            new PropertyMetadata(""));
    public static readonly DependencyProperty SecondaryLabelProperty = SecondaryLabelKey.DependencyProperty;

    /// <summary>Подпись кнопки закрытия: переведённое «Close».</summary>
    private static readonly DependencyPropertyKey CloseLabelKey =
        DependencyProperty.RegisterReadOnly(nameof(CloseLabel), typeof(string), typeof(GarvoraDialog),
            new PropertyMetadata(""));
    public static readonly DependencyProperty CloseLabelProperty = CloseLabelKey.DependencyProperty;

    static GarvoraDialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GarvoraDialog),
            new FrameworkPropertyMetadata(typeof(GarvoraDialog)));
        // The dialog itself takes no focus; focus goes to a field or button in FocusInitial.
        FocusableProperty.OverrideMetadata(typeof(GarvoraDialog),
            new FrameworkPropertyMetadata(false));
        // Cycle keeps Tab inside the dialog so focus cannot leave it while it is open.
        KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof(GarvoraDialog),
            new FrameworkPropertyMetadata(KeyboardNavigationMode.Cycle));
    }

    /// <summary>
    /// <c>AutomationProperties.AutomationId</c> кнопок диалога — без него тесты
    /// находят кнопки по Name, что привязано к текущему языку.
    /// </summary>
    public string PrimaryTestId { get; set; } = "dialog-primary";
    public string SecondaryTestId { get; set; } = "dialog-cancel";
    public string CloseTestId { get; set; } = "dialog-close";

    public GarvoraDialog()
    {
        // Смена языка меняет строки таблицы UI, но PrimaryLabel/SecondaryLabel/CloseLabel
        // держат копии через read-only DP — пересчитать явно.
        PropertyChangedEventManager.AddHandler(UiStrings.Table,
            (_, _) => RefreshTexts(), string.Empty);
        // Fills the labels right away so the template never binds to the empty defaults.
        RefreshTexts();
    }

    /// <summary>true — подтвердили, false — отказались/закрыли. Подписывает <see cref="DialogHost"/>.</summary>
    public event EventHandler<bool>? CloseRequested;

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? PrimaryText
    {
        get => (string?)GetValue(PrimaryTextProperty);
        set => SetValue(PrimaryTextProperty, value);
    }

    public string? SecondaryText
    {
        get => (string?)GetValue(SecondaryTextProperty);
        set => SetValue(SecondaryTextProperty, value);
    }

    public bool ShowSecondary
    {
        get => (bool)GetValue(ShowSecondaryProperty);
        set => SetValue(ShowSecondaryProperty, value);
    }

    /// <summary>
    /// Деструктивный вариант: основная кнопка получает опасный стиль и теряет <c>IsDefault</c>,
    /// чтобы Enter не подтверждал случайно; начальный фокус — на кнопке отказа.
    /// </summary>
    public bool IsDestructive
    {
        get => (bool)GetValue(IsDestructiveProperty);
        set => SetValue(IsDestructiveProperty, value);
    }

    public bool IsPrimaryEnabled
    {
        get => (bool)GetValue(IsPrimaryEnabledProperty);
        set => SetValue(IsPrimaryEnabledProperty, value);
    }

    public bool CloseOnBackdrop
    {
        get => (bool)GetValue(CloseOnBackdropProperty);
        set => SetValue(CloseOnBackdropProperty, value);
    }

    public string PrimaryLabel => (string)GetValue(PrimaryLabelProperty);
    public string SecondaryLabel => (string)GetValue(SecondaryLabelProperty);
    public string CloseLabel => (string)GetValue(CloseLabelProperty);

    /// <summary>
    /// Текст сообщения диалога: рекурсивный обход content-а (<see cref="TextBlock"/> в
    /// <c>Panel</c>/<c>Decorator</c>), не зависящий от визуального дерева.
    /// </summary>
    public string MessageText()
    {
        // Plain string content is returned directly without a tree walk.
        if (Content is string plain)
            return plain.Trim();
        if (Content is not DependencyObject root)
            return "";
        var parts = new List<string>();
        // Any part that cannot be read makes the whole result empty, so a partial message is never
        // announced.
        return CollectText(root, parts) ? string.Join(' ', parts) : "";
    }

    /// <returns>false — натолкнулись на элемент, содержимое которого не доступно из обхода.</returns>
    private static bool CollectText(DependencyObject element, List<string> parts)
    {
        // Hidden or collapsed elements add no text but do not stop the walk.
        if (element is UIElement { Visibility: not Visibility.Visible })
            return true;
        switch (element)
        {
            case TextBlock text:
            {
                if (text.Text?.Trim() is { Length: > 0 } line)
                    parts.Add(line);
                return true;
            }
            case Panel panel:
            {
                // Children are read in order, so the message keeps the visual reading order of the
                // panel.
                foreach (UIElement child in panel.Children)
                    if (!CollectText(child, parts))
                        return false;
                return true;
            }
            case Decorator decorator:
                // An empty decorator contributes nothing but still counts as readable.
                return decorator.Child is null || CollectText(decorator.Child, parts);
            default:
                return false; // элемент с содержимым (ItemsControl/ContentControl) — полагаемся на явный текст
        }
    }

    /// <summary>
    /// Объявляет текст диалога UIA-уведомлением. Без peer или без текста справки
    /// ничего не делает.
    /// </summary>
    internal void Announce()
    {
        // Uses the existing peer if there is one, so the help text comes from
        // GarvoraDialogAutomationPeer.
        if (UIElementAutomationPeer.CreatePeerForElement(this) is not AutomationPeer peer)
            return;
        // The help text falls back to MessageText, so a dialog with unreadable content stays
        // silent.
        if (peer.GetHelpText() is not { Length: > 0 } message)
            return;
        peer.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantAll,
            message,
            "garvora-dialog");
    }

    /// <summary>
    /// Supplies the Window type, the dialog flag, the stable id and the message help text.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new GarvoraDialogAutomationPeer(this);

    public void RequestClose(bool result) => CloseRequested?.Invoke(this, result);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _primary = GetTemplateChild("PART_Primary") as Button;
        if (_primary is not null)
        {
            // Handlers are added on each template application; re-templating the dialog adds more
            // of them.
            _primary.Click += (_, _) => RequestClose(true);
            // Test ids are read at template time, so changing them afterwards does not affect
            // buttons already created.
            AutomationProperties.SetAutomationId(_primary, PrimaryTestId);
        }
        _secondary = GetTemplateChild("PART_Secondary") as Button;
        if (_secondary is not null)
        {
            _secondary.Click += (_, _) => RequestClose(false);
            AutomationProperties.SetAutomationId(_secondary, SecondaryTestId);
        }
        if (GetTemplateChild("PART_Close") is Button close)
        {
            close.Click += (_, _) => RequestClose(false);
            AutomationProperties.SetAutomationId(close, CloseTestId);
        }
        // Runs after the parts are found, because before the template the primary button is still
        // null.
        StylePrimary();
    }

    /// <summary>
    /// Начальный фокус диалога: первое текстовое поле содержимого; нет его — у деструктивного
    /// диалога с кнопкой отказа фокус на отказе, иначе на основной кнопке.
    /// </summary>
    internal void FocusInitial()
    {
        if (Content is DependencyObject root)
        {
            // Editable content takes focus first so the user can type at once, even in a
            // destructive dialog.
            var field = ScreenScaffold.FindChild<TextBox>(root);
            if (field is not null)
            {
                field.Focus();
                return;
            }
        }
        // Destructive dialogs focus the cancel button only if it is shown and exists; otherwise
        // focus falls to the primary button.
        if (IsDestructive && ShowSecondary && _secondary is not null)
            _secondary.Focus();
        else
            _primary?.Focus();
    }

    /// <summary>
    /// Локальные Styles с ресурсными ключами: пересчитываются при смене темы, в отличие
    /// от голых базовых кистей, залипающих в ControlTemplate.
    /// </summary>
    private void StylePrimary()
    {
        if (_primary is null)
            return;
        // A resource reference rather than a fixed style, so a theme switch restyles the button
        // while the dialog is open.
        _primary.SetResourceReference(StyleProperty,
            IsDestructive ? "Garvora.Style.DangerButton" : "Garvora.Style.PrimaryButton");
        // Without IsDefault, Enter cannot trigger the destructive action.
        _primary.IsDefault = !IsDestructive;
    }

    private Button? _primary;
    private Button? _secondary;

    /// <summary>
    /// Тексты кнопок по умолчанию переводятся (<c>Ok</c>/<c>Cancel</c>); свой
    /// <c>PrimaryText</c> это не трогает — он никогда не переводится.
    /// </summary>
    private void RefreshTexts()
    {
        // Null means no custom text, so the translated default is used; an empty string is kept as
        // an empty label.
        SetValue(PrimaryLabelKey, PrimaryText ?? UiStrings.Ok);
        SetValue(SecondaryLabelKey, SecondaryText ?? UiStrings.Cancel);
        SetValue(CloseLabelKey, UiStrings.Close);
    }
}

/// <summary>Быстрый вызов диалога над окном этого элемента.</summary>
public static class GarvoraDialogs
{
    /// <summary>Контейнер берётся из окна <paramref name="anchor"/> — вызывать только для окон со <see cref="ScreenScaffold"/>.</summary>
    public static Task<bool> ShowAsync(DependencyObject anchor, GarvoraDialog dialog)
    {
        // Fails fast so a missing host is not mistaken for a dialog that was cancelled.
        var host = DialogHost.For(anchor) ?? throw new InvalidOperationException("Нет DialogHost: окно без ScreenScaffold");
        return host.ShowAsync(dialog);
    }

    /// <summary>Подтверждение безвозвратного действия: деструктивная кнопка, отказ по умолчанию.</summary>
    public static Task<bool> ConfirmIrreversibleAsync(DependencyObject anchor,
        string title, string message, string confirmText, string? testId = null) =>
        ShowAsync(anchor, WithId(new GarvoraDialog
        {
            Title = title,
            Content = Message(message),
            PrimaryText = confirmText,
            IsDestructive = true,
        }, testId));

    /// <summary>Информационный диалог с единственной кнопкой.</summary>
    public static Task AlertAsync(DependencyObject anchor, string title, string message, string? testId = null) =>
        ShowAsync(anchor, WithId(new GarvoraDialog
        {
            Title = title,
            Content = Message(message),
            ShowSecondary = false,
        }, testId));

    /// <summary>
    /// Текстовая часть диалога — <see cref="TextBlock"/> с переносом и AutomationId
    /// <c>dialog-message</c>.
    /// </summary>
    public static TextBlock Message(string text) =>
        new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }.TestId("dialog-message");

    /// <summary>
    /// Blank ids are ignored so the peer's fallback id "dialog" still applies.
    /// </summary>
    private static GarvoraDialog WithId(GarvoraDialog dialog, string? testId) =>
        string.IsNullOrWhiteSpace(testId) ? dialog : dialog.TestId(testId);
}
