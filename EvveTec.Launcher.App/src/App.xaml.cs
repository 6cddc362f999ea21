using System.Windows;

namespace EvveTec.Launcher.App;

public partial class App : Application
{
}
