using System.Windows.Controls;

namespace Jaldevio.Hospitality.App.Views;

public partial class FloorView : UserControl
{
    /// <summary>
    /// The layout and bindings live in the markup; this only loads it.
    /// </summary>
    public FloorView() => InitializeComponent();
}
