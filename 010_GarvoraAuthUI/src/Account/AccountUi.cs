/*
 * Builds WPF elements for the account screens: text blocks, buttons, cards and automation
 * landmarks, each with fixed sizes and margins. Every button builder sets the automation name to
 * its caption and wires Click to a plain Action. Theme colours are bound by resource key, so they
 * follow theme changes, while the error and danger brushes are fixed frozen colours. Id and Group
 * give elements AutomationIds for UI tests. Detach lets a built element be moved to a new parent.
 * WebsiteRegisterUrl builds the admin-site registration address for a brand and language.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Garvora.Auth.UI.Account
{
    /// Shared WPF element builders for the account flows - one visual language for company signup and the
    /// deletion/disconnect screens.
    internal static class AccountUi
    {
        /// <summary>
        /// A frozen brush cannot be changed and can be shared across threads, which suits a static
        /// field.
        /// </summary>
        private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// Returns the same element so that the call can be chained onto a constructor or
        /// initializer.
        /// </summary>
        public static T Id<T>(this T el, string id) where T : DependencyObject
        {
            AutomationProperties.SetAutomationId(el, id);
            return el;
        }

        public static TextBlock Heading(string text, double size = 18) => new()
        {
            Text = text, FontSize = size, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
        };

        public static TextBlock Hint(string text) => new()
        {
            Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.75,
            Margin = new Thickness(0, 2, 0, 6),
        };

        public static TextBlock Body(string text) => new()
        {
            Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
        };

        public static TextBlock Label(string text) => new()
        {
            Text = text, Margin = new Thickness(0, 10, 0, 4), Opacity = 0.85,
        };

        public static Button Primary(string text, Action onClick)
        {
            var b = new Button { Content = text, Height = 44, Margin = new Thickness(0, 12, 0, 0), FontWeight = FontWeights.SemiBold };
            // SetResourceReference is a dynamic lookup, so the style follows runtime theme
            // switches.
            b.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
            AutomationProperties.SetName(b, text);
            b.Click += (_, _) => onClick();
            return b;
        }

        public static Button Danger(string text, Action onClick)
        {
            // Uses fixed red and white brushes rather than theme resources, so this button looks
            // the same in every theme.
            var b = new Button
            {
                Content = text, Height = 44, Margin = new Thickness(0, 12, 0, 0), FontWeight = FontWeights.SemiBold,
                Background = DangerBrush, Foreground = Brushes.White, BorderBrush = DangerBrush,
            };
            AutomationProperties.SetName(b, text);
            b.Click += (_, _) => onClick();
            return b;
        }

        public static Button Secondary(string text, Action onClick)
        {
            var b = new Button { Content = text, Height = 40, Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetName(b, text);
            b.Click += (_, _) => onClick();
            return b;
        }

        public static Button Link(string text, Action onClick)
        {
            var b = new Button
            {
                Content = text, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 6, 4, 6), Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // The foreground comes from the theme's accent brush; the background stays transparent
            // so the button looks like a link.
            b.SetResourceReference(Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            AutomationProperties.SetName(b, text);
            b.Click += (_, _) => onClick();
            return b;
        }

        public static TextBlock Problem(string text) => new()
        {
            Text = text, TextWrapping = TextWrapping.Wrap, Foreground = ErrorBrush,
            Margin = new Thickness(0, 8, 0, 0),
        };

        /// <summary>
        /// Border and background follow the theme; when an id is given, the card itself carries it
        /// as its AutomationId.
        /// </summary>
        public static Border Card(UIElement content, string? id = null)
        {
            var b = new Border
            {
                Child = content, Padding = new Thickness(14), Margin = new Thickness(0, 8, 0, 0),
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            };
            b.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            b.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            if (id is not null) Group(b, id);
            return b;
        }

        /// <summary>A named, non-focusable landmark around a group of controls so UI automation can find it
        /// by AutomationId.</summary>
        public static UserControl Group(string id, UIElement content) => new UserControl
        {
            Content = content, IsTabStop = false, Focusable = false,
        }.Id(id);

        /// <summary>
        /// Unlike the public Group, no wrapper is made; the id goes straight on the border.
        /// </summary>
        private static void Group(Border b, string id) => b.Id(id);

        /// <summary>Detach an element from its current parent (panel / content presenter / content control)
        /// so it can be re-hosted elsewhere. Returns the element.</summary>
        public static T Detach<T>(this T el) where T : FrameworkElement
        {
            // In WPF an element may have only one logical parent, and adding it to another while
            // it is still attached throws. Each case clears only the slot that holds this element.
            // For any other kind of parent, or no parent, nothing changes.
            switch (el.Parent)
            {
                case Panel p: p.Children.Remove(el); break;
                case ContentControl cc when cc.Content == el: cc.Content = null; break;
                case Decorator d when d.Child == el: d.Child = null; break;
            }
            return el;
        }

        /// <summary>The registration page on the brand's admin website, in the given language.</summary>
        public static string WebsiteRegisterUrl(string? brand, string language)
        {
            var admin = (brand is null ? null : Core.Config.Brands.ByDomain(brand))?.AdminWebBase ?? $"https://admin.{brand ?? Core.Config.Brands.Default.Domain}";
            var culture = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
            // Keeps only the language part, so "de-AT" becomes "de".
            if (culture.Length > 2) culture = culture[..2];
            // A trailing slash on the base is trimmed, so the result has a single slash before the
            // culture, as in ".../de/register".
            return $"{admin.TrimEnd('/')}/{culture}/register";
        }

        public static readonly SolidColorBrush ErrorBrush = Frozen(Color.FromRgb(0xdc, 0x26, 0x26));
        public static readonly SolidColorBrush DangerBrush = Frozen(Color.FromRgb(0xb9, 0x1c, 0x1c));
    }
}
