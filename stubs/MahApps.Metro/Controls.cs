// Stand-in for MahApps.Metro (not served by the package registry): only the members Welvoria uses.
// MetroWindow is a plain Window that paints its title brush on the window border; ToggleSwitch is a
// plain ToggleButton.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty WindowTitleBrushProperty = DependencyProperty.Register(
            nameof(WindowTitleBrush), typeof(Brush), typeof(MetroWindow),
            new PropertyMetadata(null, (d, e) => ((Window)d).BorderBrush = (Brush?)e.NewValue));

        public Brush? WindowTitleBrush
        {
            get => (Brush?)GetValue(WindowTitleBrushProperty);
            set => SetValue(WindowTitleBrushProperty, value);
        }
    }

    public class ToggleSwitch : ToggleButton
    {
    }
}
