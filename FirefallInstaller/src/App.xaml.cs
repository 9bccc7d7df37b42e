/*
 * Prepares networking and the logger's application name as the WPF application starts.
 */
using System.Windows;
using DeploymentCommon;
using SpecChecker;

namespace FirefallInstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        Utils.InitializeNetworking();
        Logger.SetApplicationName("FirefallInstaller");
        // The base call comes last, so Startup event handlers run after this setup.
        base.OnStartup(e);
    }
}
