// Stand-in for MahApps.Metro, which the package registry does not serve: only what the
// program's XAML and code use, a MetroWindow that is a plain WPF Window, and the XAML
// namespace that maps to it.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
