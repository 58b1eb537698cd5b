/*
 * Builds and shows a modal language dialog with a radio option for following the system language
 * plus one per entry in GarvoraLanguages.All, above a Close button. Checking an option calls
 * GarvoraLanguage.Choose with its code (null for the system option), records the choice and closes
 * the dialog. OpenAsync blocks in ShowDialog, so its returned task is already complete.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.UI.Windowing;

namespace Garvora.UI.Controls;

/// <summary>
/// Modal dialog listing the supported languages plus a "System" option that follows the OS
/// language.
/// </summary>
public static class LanguagePicker
{
    public static string SystemOptionTitle
    {
        get
        {
            // When Of finds no entry or the name is empty, only the plain label is shown.
            string? systemName = GarvoraLanguage.Of(GarvoraLanguage.System)?.Name;
            return string.IsNullOrEmpty(systemName)
                ? UiStrings.LanguageSystem
                : UiStrings.LanguageSystem + " · " + systemName;
        }
    }

    public static Task<bool> OpenAsync(Window? owner)
    {
        Window dialog = new Window
        {
            Owner = owner,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Title = UiStrings.LanguageTitle,
        }.TestId("language-picker");

        bool chosen = false;
        StackPanel list = new StackPanel();

        // A null override means no language is forced, so the system option starts checked;
        // otherwise the option whose code equals the override does.
        string? current = GarvoraLanguage.Override;

        list.Children.Add(Option(SystemOptionTitle, current == null, null, dialog, () => chosen = true)
            .TestId("language-option-system"));

        foreach (GarvoraLanguageInfo info in GarvoraLanguages.All)
        {
            list.Children.Add(Option(info.Name, current == info.Code, info.Code, dialog, () => chosen = true)
                .TestId("language-option-" + info.Code));
        }

        StackPanel root = new StackPanel { Margin = new Thickness(20), Width = 320 };
        root.Children.Add(new ScrollViewer
        {
            Content = list,
            MaxHeight = 440,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        Button close = new Button
        {
            Content = UiStrings.Close,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(20, 6, 20, 6),
        }.TestId("language-picker-close");
        close.Click += (_, _) => dialog.Close();
        root.Children.Add(close);

        DialogWindowFit.Apply(dialog, root);

        dialog.Loaded += (_, _) =>
        {
            // The list can exceed the 440 height cap, so the preselected option is scrolled into
            // view once the dialog loads.
            list.Children.OfType<RadioButton>()
                .FirstOrDefault(r => r.IsChecked == true)
                ?.BringIntoView();
        };

        // Returns after the dialog closes by a choice, the Close button or Escape via IsCancel; in
        // the last two cases chosen stays false.
        dialog.ShowDialog();
        return Task.FromResult(chosen);
    }

    private static RadioButton Option(string title, bool isChecked, string? code, Window dialog, Action onChosen)
    {
        RadioButton radio = new RadioButton
        {
            Content = title,
            IsChecked = isChecked,
            GroupName = "garvora-language",
            Margin = new Thickness(0, 6, 0, 0),
        };

        AutomationProperties.SetName(radio, title);

        // Attached after IsChecked is set in the initializer, so the preselected option does not
        // trigger it; only a newly checked option changes the language.
        radio.Checked += (_, _) =>
        {
            GarvoraLanguage.Choose(code);
            onChosen();
            dialog.Close();
        };

        return radio;
    }
}
