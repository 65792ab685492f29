/*
 * Stand-in for the MahApps.Metro package, which is not served here: MetroWindow is a plain WPF
 * Window, and the XmlnsDefinition maps the MahApps controls namespace URI to it, so every window's
 * mah:MetroWindow root compiles and runs as an ordinary window.
 */
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
