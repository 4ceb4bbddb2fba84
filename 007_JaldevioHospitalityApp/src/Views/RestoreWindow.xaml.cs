using System.Windows;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core.Hardening;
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
        if (!RecoveryCode.IsValid(KeyBox.Text))
        {
            MessageText.Text = "The recovery key is not typed correctly. It has 25 letters and digits: check each group against the paper.";
            return;
        }
        RestoreButton.IsEnabled = false;
        MessageText.Text = "Restoring...";
        Directory.CreateDirectory(AppPaths.Folder);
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
