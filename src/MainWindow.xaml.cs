using System.Windows;

namespace RalsaVex.Bootstrapper;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the paired XAML layout; named elements stay null until this runs.
        InitializeComponent();
    }
}
