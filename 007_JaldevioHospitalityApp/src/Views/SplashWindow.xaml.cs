using System.Windows;
using Jaldevio.Hospitality.App.Services;

namespace Jaldevio.Hospitality.App.Views;

/// <summary>
/// The start-up screen: shows the app version and a status line.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        // The version is read once, when the window is built.
        VersionText.Text = "Version " + AppInfo.Version;
    }

    /// <summary>
    /// Sets the status line text.
    /// </summary>
    public void SetStatus(string text) => StatusText.Text = text;
}
