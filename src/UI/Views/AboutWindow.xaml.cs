/*
 * Fills the about window's version and licensee lines from the distribution identity singleton
 * when the window is constructed.
 */
using System.Windows;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Om-rutan: programversion och kund enligt distributionen.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var dis = DistributionIdentityService.Instance;
        VersionText.Text = "Version " + dis.VersionString;
        CustomerText.Text = "Licensierad till " + dis.CustomerDisplayName;
    }
}
