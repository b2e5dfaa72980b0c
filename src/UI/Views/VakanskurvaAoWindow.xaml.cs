using System.Windows;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Kopierar en vakanskurva till alla AO.</summary>
public partial class VakanskurvaAoWindow : Window
{
    public VakanskurvaAoWindow()
    {
        InitializeComponent();
    }
}
