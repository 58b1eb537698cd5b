using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Device.Bridge;
using Garvora.Device.UI.Strings;
using Garvora.UI.Controls;

namespace Garvora.Device.UI;

/// <summary>
/// Renders bridge suggestions as a vertical button list — each button
/// one bridge address; picking it hands the suggestion to the callback.
/// </summary>
/// <remarks>
/// Pure view; the prefix heads every <c>TestId</c> it mints.
/// </remarks>
public sealed class LanBridgeSuggestions : StackPanel
{
    private readonly string _prefix;
    private readonly Action<LanBridgeSuggestion> _onPick;
    private readonly List<Button> _buttons = [];

    public LanBridgeSuggestions(string prefix, Action<LanBridgeSuggestion> onPick)
    {
        _prefix = prefix;
        _onPick = onPick;
        this.TestId(prefix + "-bridges");
        Visibility = Visibility.Collapsed;
    }

    /// <summary>Paints <paramref name="items"/>, or hides the panel when empty.</summary>
    public void Render(IReadOnlyList<LanBridgeSuggestion> items)
    {
        // Clears both the children and the button list so a later SetEnabled only reaches the
        // buttons painted by this call.
        Children.Clear();
        _buttons.Clear();
        // An empty list collapses the whole panel, caption included, so no orphan heading is left
        // showing.
        Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (items.Count == 0)
        {
            return;
        }

        var caption = new TextBlock
        {
            Text = LanPairStrings.PointBridges, TextWrapping = TextWrapping.Wrap,
        };
        caption.SetResourceReference(StyleProperty, "Garvora.Text.Caption");
        Children.Add(caption);
        for (int n = 0; n < items.Count; n++)
        {
            LanBridgeSuggestion b = items[n];
            string label = string.IsNullOrWhiteSpace(b.Name) || b.Name == b.Host
                ? b.Host
                : b.Name + " · " + b.Host;
            var btn = new Button
            {
                Content = label, HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 36, Margin = new Thickness(0, 6, 0, 0),
            };
            // The index follows list order, so the ids shift whenever the list reorders; the first
            // button is always {prefix}-bridge-0.
            btn.TestId($"{_prefix}-bridge-{n}");
            // Captures this iteration's suggestion, so each button reports its own item rather
            // than the last one.
            btn.Click += (_, _) => _onPick(b);
            _buttons.Add(btn);
            Children.Add(btn);
        }
    }

    /// <summary>Sets every candidate button's enabled state.</summary>
    public void SetEnabled(bool on)
    {
        foreach (Button b in _buttons)
        {
            b.IsEnabled = on;
        }
    }
}
