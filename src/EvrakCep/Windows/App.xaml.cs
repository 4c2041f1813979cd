/*
 * Startup first lets UpdateService apply a staged update named in the arguments and then quits;
 * otherwise it shows the main window.
 */
using System.Windows;

namespace BrinoTra.Windows;

public partial class App : System.Windows.Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        if (UpdateService.TryApplyStagedUpdate(e.Args))
        {
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }
}
