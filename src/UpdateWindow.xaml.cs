/*
 * Code-behind for a WPF window whose layout comes from its XAML markup.
 */
using System.Windows;

namespace RalsaVex.Bootstrapper;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        // Builds the markup-defined content; without this call the window shows nothing.
        InitializeComponent();
    }
}
