using System.Windows;

namespace EvveTec.Launcher.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
