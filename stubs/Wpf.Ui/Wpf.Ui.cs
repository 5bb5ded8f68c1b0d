// Stand-in for the WPF-UI library (namespaces Wpf.Ui.Controls and Wpf.Ui.Appearance), which no
// registry here serves. It holds only what Gutterfly uses: a plain window and button, and theme
// and accent managers that put light or dark brushes and the accent brush into the
// application's resources, where the window reads them with DynamicResource.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    /// <summary>The app's main window type; here a plain WPF window.</summary>
    public class FluentWindow : Window
    {
    }

    /// <summary>A button that the app styles through its own resources.</summary>
    public class Button : System.Windows.Controls.Button
    {
    }

    /// <summary>The window backdrop; this stand-in draws none.</summary>
    public enum WindowBackdropType
    {
        Mica,
    }
}

namespace Wpf.Ui.Appearance
{
    using Wpf.Ui.Controls;

    public enum ApplicationTheme
    {
        Light,
        Dark,
    }

    public static class ApplicationThemeManager
    {
        /// <summary>
        /// Switches the application's brushes to the theme. The backdrop and the accent flag are
        /// not used: the accent comes from <see cref="ApplicationAccentColorManager"/>.
        /// </summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
        {
            bool dark = theme == ApplicationTheme.Dark;
            Set("BackgroundBrush", dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
            Set("PanelBrush", dark ? Color.FromRgb(0x2D, 0x2D, 0x2D) : Colors.White);
            Set("ForegroundBrush", dark ? Colors.White : Color.FromRgb(0x1A, 0x1A, 0x1A));
        }

        internal static void Set(string key, Color color) =>
            Application.Current.Resources[key] = new SolidColorBrush(color);
    }

    public static class ApplicationAccentColorManager
    {
        /// <summary>
        /// Sets AccentBrush, the accent the window reads, from the primary accent; the system
        /// accent and the other shades are not used.
        /// </summary>
        public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent) =>
            ApplicationThemeManager.Set("AccentBrush", primaryAccent);
    }
}
