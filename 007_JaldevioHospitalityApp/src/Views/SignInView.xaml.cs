/*
 * WPF user control with no logic here; construction only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Jaldevio.Hospitality.App.ViewModels;

namespace Jaldevio.Hospitality.App.Views;

public partial class SignInView : UserControl
{
    public SignInView() => InitializeComponent();
}
