// Stand-in for the DevExpress WPF core library: themed window, theme manager and message box,
// drawn with plain WPF. Only the members the plug-in uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Xpf.Core
{
    /// <summary>
    /// A plain Window; the caption-button switches are kept for the XAML and the standard chrome is
    /// drawn.
    /// </summary>
    public class ThemedWindow : Window
    {
        public bool ShowMaximizeButton { get; set; } = true;
        public bool ShowMinimizeButton { get; set; } = true;
    }

    /// <summary>
    /// The stand-in has no themes: the requested theme name is accepted and the default WPF look
    /// stays.
    /// </summary>
    public static class ThemeManager
    {
        public static void SetThemeName(DependencyObject target, string themeName) { }
    }

    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
            => MessageBox.Show(text, caption, button, icon);
    }
}
