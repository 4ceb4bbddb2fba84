/*
 * Partial WPF user control whose constructor loads the XAML half of the class.
 */
namespace Jaldevio.Hospitality.App.Views;

public partial class ShiftOverlays : System.Windows.Controls.UserControl
{
    public ShiftOverlays() => InitializeComponent();
}
