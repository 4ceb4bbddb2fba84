using System.Windows;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Data;

namespace Jaldevio.Hospitality.App.Views;

/// <summary>
/// Offered when the till first opens on a computer with no data of its own: bring the till
/// back from its backups with the recovery key, or start a new one.
/// </summary>
public partial class RestoreWindow : Window
{
    public RestoreWindow()
    {
        InitializeComponent();
        FolderBox.Text = AppPaths.Backups;
    }

    /// <summary>True when a till was restored; false when the owner chose a new one.</summary>
    public bool Restored { get; private set; }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        RestoreButton.IsEnabled = false;
        MessageText.Text = "Restoring...";
        var result = RecoveryRestore.Restore(FolderBox.Text.Trim(), KeyBox.Text, AppPaths.Database, AppPaths.KeyFile,
            AppPaths.RecoveryFile, new DpapiProtector());
        RestoreButton.IsEnabled = true;
        if (!result.Restored)
        {
            MessageText.Text = result.Message;
            return;
        }
        Restored = true;
        MessageBox.Show(this, result.Message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private void OnNewTill(object sender, RoutedEventArgs e) => Close();
}
