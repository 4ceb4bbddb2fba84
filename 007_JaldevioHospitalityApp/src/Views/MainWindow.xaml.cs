using System.Windows;

namespace Jaldevio.Hospitality.App.Views;

/// <summary>
/// The till's one window: it shows the navigator's current screen, through the data template
/// for its view model, and the alert waiting on top of it.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
