using System.Windows;
using Velopack;

namespace Launcher.App;

public partial class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Must be first: Velopack's install, update and uninstall hooks exit here.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
