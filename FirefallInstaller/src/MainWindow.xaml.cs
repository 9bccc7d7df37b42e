/*
 * Runs the installer's main window. On load it checks for administrator rights, creates an
 * InstallerThread as the DataContext, applies the silent flag and any directories from the build
 * information, and starts right away for silent or uninstall runs. The install handler checks and
 * prepares the directories, swaps the options panel for the progress panel, and hands the
 * dispatcher and window to the InstallerThread. Unhandled exceptions from the dispatcher or the
 * AppDomain are shown, logged, and end the app. The browse handlers edit the shared DataContext's
 * directories, and a Ctrl+Shift+Alt double-click opens a traceroute report.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SpecChecker;
using DeploymentCommon;

namespace FirefallInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Hooks both unhandled-exception events and registers this window with DialogHelper before
        /// building the XAML. Setup that shows dialogs or may shut down is left to the Loaded
        /// handler.
        /// </summary>
        public MainWindow()
        {
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            DialogHelper.MainWindow = this;

            InitializeComponent();

            // Each border gets its own ImageBrush, converted from the same resource bitmap.
            mUserOptionsBorder.Background = new ImageBrush(DeploymentCommon.Utils.ConvertBitmap(Properties.Resources.InstallerBackground));
            mPrimaryBorder.Background = new ImageBrush(DeploymentCommon.Utils.ConvertBitmap(Properties.Resources.InstallerBackground));
            
            Loaded += OnWindowLoaded;
        }

        /// <summary>
        /// ExceptionObject is typed as object, so it is passed on as-is and wrapped later if it is
        /// not an Exception.
        /// </summary>
        private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            DisplayErrorAndExit(e.ExceptionObject);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF's default crash handling, so the dialog and
            // logging below can run before the controlled shutdown.
            e.Handled = true;
            DisplayErrorAndExit(e.Exception);
        }

        /// <summary>
        /// Shared by both exception hooks. It breaks into an attached debugger, shows the message,
        /// logs the full exception detail to both the line log and the persistent event log, and
        /// then shuts down.
        /// </summary>
        private void DisplayErrorAndExit(object exceptionObject)
        {
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();

            // A thrown object that is not an Exception is wrapped with its text, so that Message
            // and GetExceptionInfo below always get an Exception.
            var exception = exceptionObject as Exception ?? new Exception("Caught a non-exception derived exception: " + exceptionObject);

            DialogHelper.ShowErrorDialog(string.Format("The {0} Installer has encountered an unexpected error: \n{1}", BuildInformation.ProductIdentifierDisplay, exception.Message));
            string exceptionInfo = Logger.GetExceptionInfo(exception, true);
            Logger.LogLine(string.Format("Critical Exception: {0}", exceptionInfo));
            Logger.LogPersistentEvent("Critical Exception", exceptionInfo);

            // The exit code is 0 here even though the run failed.
            Application.Current.Shutdown(0);
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Without admin rights, the handler shows the error and shuts down before any
            // InstallerThread is created or set as the DataContext.
            if(!Utils.IsAdmin)
            {
                DialogHelper.ShowErrorDialog(string.Format("You are not running the {0} Installer with administrator privileges.  This is required for the installer to work correctly.\n\nExiting the installer.", BuildInformation.ProductIdentifierDisplay));
                Application.Current.Shutdown(0);
                return;
            }

            // Every handler below reaches this object through DataContext, so it acts as the
            // window's shared install state.
            InstallerThread installerThread = new InstallerThread();
            DataContext = installerThread;

            //Setup the silent install option
            foreach (String singleCommandLineArg in Environment.GetCommandLineArgs())
            {
                // Matching is case-insensitive and by substring, so "/SILENT" also matches. The
                // first match stops the scan.
                if (singleCommandLineArg.ToLowerInvariant().Contains("/silent"))
                {
                    Logger.LogLine("Performing a silent install");
                    installerThread.PreferSilentInstall = true;
                    break;
                }
            }

            // Take the install, settings and temp locations from the build information
            // when they have been set there.
            if (!string.IsNullOrEmpty(BuildInformation.GetInstallLocation()))
            {
                // An empty build value leaves the InstallerThread's own directory unchanged.
                installerThread.InstallDirectory = BuildInformation.GetInstallLocation();
            }

            if (!string.IsNullOrEmpty(BuildInformation.GetInstalledSettingsDirectory()))
            {
                installerThread.SettingsDirectory = BuildInformation.GetInstalledSettingsDirectory();
            }

            if (!string.IsNullOrEmpty(BuildInformation.GetInstallerTempDownloadDirectory()))
            {
                installerThread.TempDownloadDirectory = BuildInformation.GetInstallerTempDownloadDirectory();
            }

            // Silent and uninstall runs skip the options panel by calling the install handler
            // directly. The handler never reads its null sender or args. An uninstall still asks
            // for confirmation there.
            if (installerThread.PreferSilentInstall || installerThread.IsUninstalling)
            {
                OnInstallClicked(null, null);
            }
        }

        /// <summary>
        /// DragMove requires the left button to be down. The Border check limits dragging to the
        /// bare border area, so presses on controls inside it do not move the window.
        /// </summary>
        private void OnMouseMoveBorder(object sender, MouseEventArgs e)
        {
            base.OnMouseMove(e);

            //Allow the window to be moved by the user if the mouse was clicked over the border.
            if (e.LeftButton == MouseButtonState.Pressed && e.OriginalSource is Border)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Does nothing unless DataContext is an InstallerThread. An uninstall only confirms. An
        /// install applies the soft default, validates the directories, may delete existing
        /// contents, and creates the folders. Any refusal returns with the options panel still
        /// shown. Both paths end by switching panels and starting the thread.
        /// </summary>
        private void OnInstallClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is InstallerThread)
            {
                Logger.LogLine("Starting install...");
                InstallerThread installerThread = DataContext as InstallerThread;
                if (installerThread.IsUninstalling)
                {
                    // If the user declines, nothing is started and the options panel stays
                    // visible.
                    if (!DialogHelper.ShowYesNoDialog(string.Format("Uninstall {0}", BuildInformation.ProductIdentifierDisplay), string.Format("Are you sure you want to uninstall {0} from:\n{1}", BuildInformation.ProductIdentifierDisplay, installerThread.InstallDirectory)))
                    {
                        return;
                    }

                    Logger.LogPersistentEvent("Uninstall", "Uninstall started");
                }
                else
                {
                    // Provide a soft default by appending the product name to the end of the installation path.
                    if (!installerThread.InstallDirectory.ToLowerInvariant().Replace(" ", "_").EndsWith(BuildInformation.ProductIdentifierDisplay.Replace(" ", "_").ToLowerInvariant()))
                        installerThread.InstallDirectory = System.IO.Path.Combine(installerThread.InstallDirectory, BuildInformation.ProductIdentifierDisplay.Replace(" ", "_"));

                    // The soft default above ignores case and treats spaces as underscores. With a
                    // display name of "My Game", "C:\Games\my_game" is kept, while "C:\Games"
                    // becomes "C:\Games\My_Game". A settings folder inside the install directory
                    // is rejected because an existing install directory is deleted recursively
                    // below.
                    if (FileHelper.IsSameOrSubfolder(installerThread.InstallDirectory, installerThread.SettingsDirectory))
                    {
                        DialogHelper.ShowErrorDialog("The settings directory cannot be the same as or inside of your install directory.  Please choose another location.");
                        return;
                    }

                    // GetPathRoot("D:\") returns "D:\", which equals the path and is rejected.
                    // "D:\Settings" has the root "D:\", so it passes.
                    if (System.IO.Path.GetPathRoot(installerThread.SettingsDirectory).Equals(installerThread.SettingsDirectory, StringComparison.InvariantCultureIgnoreCase))
                    {
                        DialogHelper.ShowErrorDialog(string.Format("The settings directory cannot be set to the root of a file system ({0}).  Please create a unique subdirectory to contain these settings.", installerThread.SettingsDirectory));
                        return;
                    }

                    // A non-empty existing directory is first checked for the extracted installer
                    // and then confirmed for deletion. That prompt appears even in silent mode. A
                    // missing or empty directory falls through to the else branch, which asks only
                    // when not silent.
                    if (System.IO.Directory.Exists(installerThread.InstallDirectory) && System.IO.Directory.GetFileSystemEntries(installerThread.InstallDirectory).Length > 0)
                    {
                        // Both files must be present to treat the directory as the extraction
                        // folder.
                        if (System.IO.File.Exists(System.IO.Path.Combine(installerThread.InstallDirectory, "FirefallInstaller.exe")) &&
                            System.IO.File.Exists(System.IO.Path.Combine(installerThread.InstallDirectory, "setup.exe")))
                        {
                            DialogHelper.ShowErrorDialog("It looks like you're trying to install to the same directory that you extracted the installer to.  These must be different directories.");
                            return;
                        }

                        if (!DialogHelper.ShowYesNoDialog("Install Directory Exists", string.Format("The install directory \"{0}\" already exists.\n\nAre you sure you want to install here?\n\nWARNING: Saying yes will delete the directory and its contents.", installerThread.InstallDirectory)))
                        {
                            return;
                        }

                        Logger.LogLine("Removing previously existing directory " + installerThread.InstallDirectory);
                        // The recursive delete removes every file and subfolder before the install
                        // recreates the directory.
                        System.IO.Directory.Delete(installerThread.InstallDirectory, true);                        
                    }
                    else if (!installerThread.PreferSilentInstall && !DialogHelper.ShowYesNoDialog("Verify Install Directory", string.Format("Do you want to install {0} to:\n\n{1}?", BuildInformation.ProductIdentifierDisplay, installerThread.InstallDirectory)))
                    {
                        return;
                    }

                    // An empty result means creation failed or there was nothing to create. Any
                    // error dialog has already been shown.
                    if (string.IsNullOrEmpty(CreateInstallDirectory()))
                        return; // CreateInstallDirectory() will display a dialog error for now.

                    // This clears the build's default settings directory, not the user-chosen
                    // SettingsDirectory.
                    string installedSettingsDirectory = BuildInformation.DefaultSettingsDirectory;
                    if (Directory.Exists(installedSettingsDirectory))
                    {
                        Logger.LogLine("Clearing settings and cache directory from a previous install that didn't cleanup correctly");
                        Directory.Delete(installedSettingsDirectory, true);
                    }

                    Logger.LogPersistentEvent("Install", string.Format("Installing to {0}", installerThread.InstallDirectory));
                }

                // Hide the initial install options
                mUserOptionsBorder.Visibility = Visibility.Collapsed;
                // The progress panel is shown before the worker starts, so its first updates are
                // visible.
                mPrimaryBorder.Visibility = Visibility.Visible;

                // The dispatcher and window are passed so the installer can reach the UI from its
                // own work.
                installerThread.StartInstallerThread(Dispatcher, this);
            }
        }

        /// <summary>
        /// Acts only after the user confirms. It logs the current stage, plus download statistics
        /// during DownloadAndVerify, then shuts down with code 0 whatever the stage.
        /// </summary>
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            if (DialogHelper.ShowYesNoDialog("Cancel Install", string.Format("Are you sure you want to cancel this installation of {0}?", BuildInformation.ProductIdentifierDisplay)))
            {
                if (DataContext is InstallerThread)
                {
                    var theThread = DataContext as InstallerThread;
                    if (theThread.CurrentState == InstallerThread.State.DownloadAndVerify)
                    {
                        // Argument {5}, the elapsed TimeSpan, appears before {2}. The byte counts
                        // are divided by 1024, so 1536000 bytes prints as "1,500". The "#" custom
                        // format prints nothing for a zero value.
                        Logger.LogLineAndPersistentEvent("Install", string.Format("Canceled, Stage {0}, {1}, DL Time: {5} - {2:###,###,###,###,###} / {3:###,###,###,###,###} KB downloaded, {4:###,###,###.00}KB/sec",
                                                        theThread.CurrentState,
                                                        string.IsNullOrEmpty(theThread.CurrentStatusMessageOverride) ? @"Installer Bundle Download" : theThread.CurrentStatusMessageOverride,
                                                        theThread.CurrentBytesDownloaded / 1024,
                                                        theThread.CurrentTotalFileSize / 1024,
                                                        theThread.CurrentKbPerSecond,
                                                        (DateTime.Now - theThread.CurrentDownloadStartTime)), false);
                    }
                    else
                    {
                        Logger.LogLineAndPersistentEvent("Install", string.Format("Canceled, Stage {0}", theThread.CurrentState), false);
                    }
                }
                else
                {
                    Logger.LogLineAndPersistentEvent("Install", "Canceled", false);
                }
                // Shutdown ends the app without stopping the InstallerThread first.
                Application.Current.Shutdown(0); // Exit the application.
            }
        }

        /// <summary>
        /// No dialog opens when the current install directory is empty.
        /// </summary>
        private void OnBrowseClicked(object sender, RoutedEventArgs e)
        {
            var initialInstallLocation = ((InstallerThread)DataContext).InstallDirectory;
            if (string.IsNullOrEmpty(initialInstallLocation))
            {
                return;
            }

            var folder = DialogHelper.ShowFolderSelectionDialog(initialInstallLocation, "Choose Install Location");
            // The user selected a folder via the folder choosing dialog.
            if (!string.IsNullOrEmpty(folder))
            {
                // This suffix check compares without mapping spaces and appends the display name
                // with its spaces. Picking "D:\Games" gives "D:\Games\My Game". The install
                // handler's underscore comparison then accepts that path unchanged.
                if(DataContext is InstallerThread)
                {
                    // Provide a soft default append the product name.
                    if (!folder.ToLowerInvariant().EndsWith(BuildInformation.ProductIdentifierDisplay.ToLowerInvariant()))
                    { 
                        folder = System.IO.Path.Combine(folder, BuildInformation.ProductIdentifierDisplay);
                    }

                    (DataContext as InstallerThread).InstallDirectory = folder;
                }
            }
        }

        /// <summary>
        /// The chosen download folder is used exactly as picked, with no name appended. An empty
        /// current value opens no dialog.
        /// </summary>
        private void OnBrowseTempDirectoryClicked(object sender, RoutedEventArgs e)
        {
            var initialDownloadLocation = ((InstallerThread)DataContext).TempDownloadDirectory;
            if (string.IsNullOrEmpty(initialDownloadLocation))
            {
                return;
            }
                    
            var folder = DialogHelper.ShowFolderSelectionDialog(initialDownloadLocation, "Choose Download Location");
            // The user selected a folder via the folder choosing dialog.
            if (!string.IsNullOrEmpty(folder))
            {
                if (DataContext is InstallerThread)
                {
                    (DataContext as InstallerThread).TempDownloadDirectory = folder;
                }
            }

        }

        /// <summary>
        /// The settings folder is stored as picked. Its checks against the install directory and
        /// drive roots run only when Install is clicked.
        /// </summary>
        private void OnBrowseWritePathDirectoryClicked(object sender, RoutedEventArgs e)
        {
            var initialSettingsLocation = ((InstallerThread)DataContext).SettingsDirectory;
            if (string.IsNullOrEmpty(initialSettingsLocation))
            {
                return;
            }
                    
            var folder = DialogHelper.ShowFolderSelectionDialog(initialSettingsLocation, "Choose Settings Location");
            // The user selected a folder via the folder choosing dialog.
            if (!string.IsNullOrEmpty(folder))
            {
                if (DataContext is InstallerThread)
                {
                    (DataContext as InstallerThread).SettingsDirectory = folder;
                }
            }

        }

        /// <summary>
        /// Returns the install directory path on success. It returns an empty string when
        /// DataContext is not an InstallerThread, when InstallDirectory is empty, or when creation
        /// throws, after showing a dialog.
        /// </summary>
        private string CreateInstallDirectory()
        {
            if (DataContext is InstallerThread)
            {
                InstallerThread installerThread = DataContext as InstallerThread;

                try
                {
                    // We can't check whether a directory already exists before we run the installer
                    // because it might be due to a previous incomplete install.
                    if (!string.IsNullOrEmpty(installerThread.TempDownloadDirectory) && !System.IO.Directory.Exists(installerThread.TempDownloadDirectory))
                    {
                        // The temp directory is created only when it is set and missing. A failure
                        // here also skips creating the install directory.
                        System.IO.Directory.CreateDirectory(installerThread.TempDownloadDirectory);
                    }

                    if (!string.IsNullOrEmpty(installerThread.InstallDirectory))
                    {
                        // CreateDirectory does nothing for an existing directory, so no existence
                        // check is needed first.
                        System.IO.Directory.CreateDirectory(installerThread.InstallDirectory);

                        return installerThread.InstallDirectory;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Access errors get a specific hint about admin rights. Any other failure is
                    // reported below against the install directory name, even if the temp folder
                    // caused it.
                    DialogHelper.ShowErrorDialog("You do not have permission to create folders.  Do you have admin access on this computer or did you say \"No\" to the UAC prompt when the installer launched?");
                }
                catch (Exception ex)
                {
                    DialogHelper.ShowErrorDialog(string.Format("Encountered an unexpected error making the directory \"{0}\"\n\n{1}", installerThread.InstallDirectory, ex.Message));
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A hidden diagnostic that opens only when a Ctrl, a Shift and an Alt key, either side,
        /// are all held during the double-click.
        /// </summary>
        private void OnMainWindowMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        // Generate a network report

                        TextBox textBox = new TextBox { Text = "Please Wait..." };
                        // Each click reruns the traceroute and replaces the text box contents with
                        // the new report.
                        Button refreshButton = new Button { Content = "Refresh" };
                        refreshButton.Click += (clickSender, clickArgs) => {
                            Cursor = Cursors.Wait;
                            try
                            {
                                refreshButton.IsEnabled = false;
                                string response = string.Empty;
                                using ManualResetEvent doneEvent = new ManualResetEvent(false);
                                // The traceroute runs on a pool thread against the host of the
                                // build's InstallerUrl. Errors become the report text, and the
                                // event is set on both paths so the wait below always ends.
                                ThreadPool.QueueUserWorkItem((o => {
                                    try
                                    {
                                        Uri url = new Uri(BuildInformation.Instance.InstallerUrl);
                                        response = Utils.Traceroute(url.Host);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Without the build information there is no host to trace.
                                        response = string.Format("Traceroute failed: {0}", ex.Message);
                                    }
                                    doneEvent.Set();
                                }));
                                // The wait ensures response has been written before it is read.
                                // The using declaration then disposes the event only after Set has
                                // run.
                                WaitHandle.WaitAll(new WaitHandle[] { doneEvent });
                                textBox.Text = response;
                                refreshButton.IsEnabled = false;
                            }
                            finally
                            {
                                // The finally block restores the cursor and re-enables the button
                                // even if the wait throws.
                                Cursor = null;
                                refreshButton.IsEnabled = true;
                            }
                        };
                        // The button is added first and docked at the bottom. The text box, as the
                        // last child, fills the remaining space.
                        DockPanel.SetDock(textBox, Dock.Top);
                        DockPanel.SetDock(refreshButton, Dock.Bottom);
                        DockPanel panel = new DockPanel();
                        panel.Children.Add(refreshButton);
                        panel.Children.Add(textBox);

                        // Owner ties the report to the main window. SizeToContent lets it grow
                        // with the report text but never below 350 by 300.
                        Window windowResponse = new Window
                        {
                            Title = "Traceroute results",
                            Owner = this,
                            WindowStyle = WindowStyle.ToolWindow,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            MinWidth = 350,
                            MinHeight = 300,
                            SizeToContent = SizeToContent.WidthAndHeight,
                            Content = panel
                        };
                        windowResponse.Show();
                        // Raising Click once runs the first traceroute as soon as the window is
                        // shown.
                        refreshButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                }
            }
        }

        /// <summary>
        /// Passes a fixed directory path to SpecChecker.Specs.GetSpecInfo and returns its result
        /// unchanged.
        /// </summary>
        public static SpecChecker.SpecInfo GetSpecsInfo()
        {
            string path = @"C:\SVN\main\game\client\app\install\system\engine\autodetect\";
            return SpecChecker.Specs.GetSpecInfo(path);
        }

        /// <summary>
        /// Reads hex digits from left to right, shifting four bits for each. For "1f", uppercasing
        /// gives "1F", then 1, then 0x1F = 31. Characters from 'A' up use the letter offset and all
        /// others use the '0' offset. After eight digits, earlier digits shift out of the 32-bit
        /// result.
        /// </summary>
        static uint HexStr2Uint(string hexStr)
        {
            uint ret = 0x0;
            hexStr = hexStr.ToUpper();

            foreach (char hexDigit in hexStr)
                ret = (ret << 4) | (uint)((hexDigit >= 'A') ? hexDigit - 'A' + 10 : hexDigit - '0');

            return ret;
        }

    }
}
