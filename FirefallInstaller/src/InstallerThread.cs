/*
 * Installs or uninstalls the game from a state machine that runs on a background thread, and
 * reports its progress to a WPF window through PropertyChanged notifications. The constructor
 * checks that no other installer instance or launcher is running, then looks for an existing
 * install and may switch the object into uninstall mode. StartInstallerThread stores the window's
 * dispatcher and starts the loop, which runs options, prerequisites, bundle download and checksum,
 * extraction, cleanup and launch, or, when uninstalling, options, uninstall and cleanup. A step
 * reports a failure by setting an error message instead of throwing. The loop shows that message
 * at the top of its next pass, marks the run failed and jumps to Exit, which logs the result and
 * shuts the application down through the dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using DeploymentCommon;
using System.Security.AccessControl;

namespace FirefallInstaller
{
    /// <summary>
    /// Install steps
    /// </summary>
    internal sealed class InstallerThread : INotifyPropertyChanged
    {
        /// <summary>
        /// Steps of the state machine. The declaration order is not the run order:
        /// StartStateMachine names the next state after each step itself, and it starts from
        /// GetInstallOptions.
        /// </summary>
        internal enum State
        {
            PrerequisiteCheck,
            GetInstallOptions,
            DownloadAndVerify,
            Install,
            Uninstall,
            CleanUp,
            StartLauncher,
            Exit
        }

        /// <summary>
        /// Named mutex created by EnsureClientIsNotRunning after it finds no mutex of the same
        /// name. It is kept in a field so the object stays referenced while this instance runs, and
        /// its name is the one a second instance checks with Utils.MutexExists.
        /// </summary>
        private Mutex mMutex = null;
        /// <summary>
        /// Dispatcher of the main window, set in StartInstallerThread. The Exit state and the
        /// download retry prompt call Invoke on it, so the state machine must not run before it is
        /// assigned.
        /// </summary>
        private Dispatcher mDispatcher = null;
        private MainWindow mMainWindow = null;
        /// <summary>
        /// Steps signal a fatal failure by setting this and returning. The current case still
        /// assigns its usual next state, but the loop checks this field before every dispatch, so
        /// the next pass replaces that state with Exit before any further step runs.
        /// </summary>
        private string mErrorMessage = string.Empty;
        /// <summary>
        /// Non-fatal problem that the loop shows once at the top of its next pass and then clears,
        /// after which installation goes on. Only the last value set before that pass is shown, so
        /// a second warning from the same step replaces the first.
        /// </summary>
        private string mWarningMessage = string.Empty;
        /// <summary>
        /// Loop condition of StartStateMachine. It is cleared only in the Exit state, so the thread
        /// ends after that pass.
        /// </summary>
        private bool mIsRunning = true;
        private State mCurrentState = State.GetInstallOptions; 
        /// <summary>
        /// Set when an error message has been shown. With it set, CleanUp skips the permission
        /// reset, StartLauncher skips the launch and Exit logs "Failed" rather than "Success".
        /// </summary>
        private bool mFailed = false; 
        /// <summary>
        /// Becomes true only after the bundle's MD5 matches the expected checksum. DoCleanup
        /// deletes the temp bundle only when this is true, so a bundle that never passed
        /// verification is not removed there.
        /// </summary>
        private bool mIsInstallerBundleDownloadVerifiedComplete = false;
        /// <summary>
        /// True when the three sidecar files sit beside the installer executable. The bundle is
        /// then used in place and never deleted, and the version shown and written to the registry
        /// comes from the .ver file.
        /// </summary>
        private bool mIsInstallerBundleLocal = false;
        private string mLocalBundleVersion = null;
        /// <summary>
        /// Second line of the .ver file. It stays 0 when the file has a single line, and it is also
        /// 0 after a failed parse, because uint.TryParse writes zero to its out argument on
        /// failure.
        /// </summary>
        private uint mLocalPatchLevel = 0;
        /// <summary>
        /// True while a step's handler is running, and the loop only sleeps while it is set. If a
        /// step throws, the flag stays true until the error branch clears it on the next pass.
        /// </summary>
        private bool mIsStepInProgress = false;
        /// <summary>
        /// Path of the bundle to extract: either the local 7z beside the executable or a
        /// build-specific file name under TempDownloadDirectory.
        /// </summary>
        private string mInstallerBundleTempPath = null;
        private bool mPreferSilentInstall = false;
        private bool mIsProgressIndeterminate = false;
        private long mCompletionProgress = 0L;
        /// <summary>
        /// The default of 100 makes progress a percentage. The download progress callback changes
        /// it to the file size in bytes, and ExtractionProgressUpdate sets it back to 100.
        /// </summary>
        private long mCompletionProgressMax = 100L;
        private string mStatusMessage = null;
        /// <summary>
        /// Written to the registry in DoGetInstallOptions. Its drive root is also the drive checked
        /// for free space before a remote download.
        /// </summary>
        private string mTempDownloadDirectory = Path.GetTempPath();
        private string mDnsWarning = null;
        private string mInstallDirectory = BuildInformation.DefaultInstallDirectory;
        /// <summary>
        /// Falls back to the default settings directory when no user-specified one exists.
        /// </summary>
        private string mSettingsDirectory = BuildInformation.Instance.UserSpecifiedSettingsDirectory ?? BuildInformation.DefaultSettingsDirectory;
        private string mInstallButtonText = "Install";
        private bool mIsUninstalling = false;
        private bool mAllowCancelling = false;

        /// <summary>
        /// The single-instance and running-launcher checks come first, and only when they pass does
        /// it look for an existing install. Shutdown is requested rather than an exception thrown,
        /// so construction completes either way. IsFirefallAlreadyInstalled may instead set
        /// IsUninstalling, and StartStateMachine later follows that to the Uninstall state.
        /// </summary>
        public InstallerThread()
        {
            if (!EnsureClientIsNotRunning())
            {
                return;
            }

            if (IsFirefallAlreadyInstalled())
            {
                // Reached when the older-style uninstall key exists or the user declines to
                // uninstall the current install. Only a shutdown is requested here, and the
                // constructor still returns normally.
                Application.Current.Shutdown(0);
            }
        }


        /// <summary>
        /// Spawn the installer thread
        /// </summary>
        public void StartInstallerThread(Dispatcher mainWindowDispatcher, MainWindow mainWindow)
        {
            // Both values must be set before the worker starts: the loop invokes dialogs and
            // shutdown through mDispatcher, and ActivateMainWindow needs mMainWindow.
            mDispatcher = mainWindowDispatcher;
            mMainWindow = mainWindow;
            // A background thread does not keep the process alive once the application shuts down.
            // The loop itself ends when the Exit state clears mIsRunning.
            Thread workerThread = new Thread(new ThreadStart(StartStateMachine))
            {
                Name = "Installer Thread",
                IsBackground = true
            };
            workerThread.Start();
        }

        #region Public Properties

        /// <summary>
        /// Written only by the worker loop. The value can change between two reads from another
        /// thread.
        /// </summary>
        internal State CurrentState {  get {return mCurrentState; } }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Snapshot of the latest download progress callback. These auto-properties raise no
        /// PropertyChanged events; only StatusMessage and the progress properties set alongside
        /// them do.
        /// </summary>
        public DateTime CurrentDownloadStartTime {  get; private set; }
        public string CurrentDownloadUrl {  get; private set; }
        public long CurrentTotalFileSize {  get; private set; }
        public long CurrentBytesDownloaded {  get; private set; }
        public double CurrentKbPerSecond {  get; private set; }
        public string CurrentStatusMessageOverride {  get; private set; }

        public bool PreferSilentInstall
        {
            get { return mPreferSilentInstall; } 
            set 
            { 
                // Every setter in this region compares before assigning, so bindings refresh only
                // when a value really changes. Repeated progress callbacks with the same value
                // raise nothing.
                if (mPreferSilentInstall != value) 
                { 
                    mPreferSilentInstall = value; 
                    RaisePropertyChangedEvent("PreferSilentInstall"); 
                } 
            }
        }

        public bool IsProgressIndeterminate
        {
            get { return mIsProgressIndeterminate; }
            set
            {
                if (mIsProgressIndeterminate != value)
                {
                    mIsProgressIndeterminate = value;
                    RaisePropertyChangedEvent("IsProgressIndeterminate");
                }
            }
        }

        public long CompletionProgress
        {
            get { return mCompletionProgress; }
            set
            {
                if (mCompletionProgress != value)
                {
                    // Clamps to the current maximum. For example, with CompletionProgressMax at
                    // 100 and a value of 130, 100 is stored. Setting the maximum first, as both
                    // progress callbacks do, makes the clamp use the new range.
                    mCompletionProgress = Math.Min(value, CompletionProgressMax);
                    RaisePropertyChangedEvent("CompletionProgress");
                }
            }
        }

        public long CompletionProgressMax
        {
            get { return mCompletionProgressMax; }
            set
            {
                // Changing the maximum does not re-clamp a CompletionProgress already stored above
                // it.
                if (mCompletionProgressMax != value)
                {
                    mCompletionProgressMax = value;
                    RaisePropertyChangedEvent("CompletionProgressMax");
                }
            }
        }

        public string StatusMessage
        {
            get { return mStatusMessage; }
            set
            {
                if (mStatusMessage != value)
                {
                    // Don't log to disk hundreds of messages every second when downloads are occurring.
                    // We log to disk once per file that is downloaded, and that's very helpful for debugging.
                    const string downloadingIdentifier = "Downloading the installer bundle:";
                    // Only the per-callback text built by InstallerDownloadProgressUpdated starts
                    // with this prefix, colon included. The one-off "Downloading the installer
                    // bundle..." message has no colon, so it is still logged.
                    if (!value.StartsWith(downloadingIdentifier))
                    {
                        Logger.LogLine("Status Message: " + value);
                    }
                    mStatusMessage = value;
                    RaisePropertyChangedEvent("StatusMessage");
                }
            }
        }

        public string TempDownloadDirectory
        {
            get { return mTempDownloadDirectory; }
            set
            {
                if (mTempDownloadDirectory != value)
                {
                    mTempDownloadDirectory = value;
                    RaisePropertyChangedEvent("TempDownloadDirectory");
                }
            }
        }

        public string DnsWarning
        {
            get { return mDnsWarning; }
            set
            {
                if (mDnsWarning != value)
                {
                    mDnsWarning = value;
                    RaisePropertyChangedEvent("DnsWarning");
                }
            }
        }

        public string InstallDirectory
        {
            get { return mInstallDirectory; }
            set
            {
                if (mInstallDirectory != value)
                {
                    mInstallDirectory = value;
                    RaisePropertyChangedEvent("InstallDirectory");
                }
            }
        }

        public string SettingsDirectory
        {
            get { return mSettingsDirectory; }
            set
            {
                if (mSettingsDirectory != value)
                {
                    // A null value skips the check. For example, an install directory of
                    // C:\Games\X with settings at C:\Games\X\cache is rejected, and the field
                    // keeps its old value.
                    if ((value != null) && FileHelper.IsSameOrSubfolder(InstallDirectory, value))
                    {
                        DialogHelper.ShowErrorDialog("The settings directory cannot be the same as or inside of your install directory.  Please choose another location.");

                        // Revert the text box back to the current path - fix for CR 53860.
                        RaisePropertyChangedEvent("SettingsDirectory");

                        return;
                    }

                    mSettingsDirectory = value;
                    RaisePropertyChangedEvent("SettingsDirectory");
                }
            }
        }
        

        public string InstallButtonText
        {
            get { return mInstallButtonText; }
            set
            {
                if (mInstallButtonText != value)
                {
                    mInstallButtonText = value;
                    RaisePropertyChangedEvent("InstallButtonText");
                }
            }
        }

        public bool IsUninstalling
        {
            get { return mIsUninstalling; }
            set
            {
                if (mIsUninstalling != value)
                {
                    mIsUninstalling = value;
                    RaisePropertyChangedEvent("IsUninstalling");
                }
            }
        }

        public bool AllowCancelling
        {
            get { return mAllowCancelling; }
            set
            {
                if (mAllowCancelling != value)
                {
                    mAllowCancelling = value;
                    RaisePropertyChangedEvent("AllowCancelling");
                }
            }
        }

        /// <summary>
        /// Computed on each read, so DoDownloadAndVerify raises its change event by hand when it
        /// switches to a local bundle. A local version "1.2" reads "1.2r0", because the local patch
        /// level is not used here. A remote build identifier "500" with patch level "3" reads
        /// "500r3".
        /// </summary>
        public string VersionBeingInstalled
        {
            get
            {
                if (mIsInstallerBundleLocal)
                {
                    return mLocalBundleVersion + "r0";
                }

                return BuildInformation.Instance.BuildIdentifier + "r" + BuildInformation.Instance.PatchLevel;
            }
        }
        #endregion


        /// <summary>
        /// Runs on the worker thread until Exit clears mIsRunning. Each pass first handles any
        /// pending warning and error, then runs the handler for the current state synchronously,
        /// bracketed by mIsStepInProgress, and assigns the next state. Exceptions from a handler
        /// are turned into an error message, so they are handled on the next pass like any step
        /// failure.
        /// </summary>
        private void StartStateMachine()
        {
            AllowCancelling = true; // PrerequisiteCheck is the first state.

            while (mIsRunning)
            {
                // If we need to display a warning dialog, do it here
                if (!string.IsNullOrEmpty(mWarningMessage))
                {
                    DialogHelper.ShowWarningDialog(mWarningMessage);
                    mWarningMessage = string.Empty;
                }

                if (!string.IsNullOrEmpty(mErrorMessage))
                {
                    // Any state can be interrupted here: the jump to Exit skips every remaining
                    // step, CleanUp included, so a failed run does not delete the temp bundle.
                    DialogHelper.ShowErrorDialog((this.IsUninstalling ? "Uninstalling Failed.\n" : "Installation Failed.\n") + mErrorMessage);
                    Logger.LogPersistentEvent(this.IsUninstalling ? "Uninstall" : "Install", mErrorMessage);

                    mCurrentState = State.Exit;

                    mErrorMessage = string.Empty;

                    // Allow the currently running step to exit gracefully.
                    mIsStepInProgress = false;

                    mFailed = true;
                }

                try
                {
                    // Every handler runs synchronously on this thread, so the flag is normally
                    // false again by the time the next pass starts.
                    if (mIsStepInProgress) //Async operation still running.
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        switch (mCurrentState)
                        {
                            case State.GetInstallOptions:
                                {
                                    mIsStepInProgress = true;
                                    DoGetInstallOptions();
                                    // Normally, we make GetInstallOptions go straight to PrerequisiteCheck.
                                    // However, if we're uninstalling FF, we need to go straight to Uninstall,
                                    // and the updated patch data from the website isn't needed.
                                    mCurrentState = IsUninstalling ? State.Uninstall : State.PrerequisiteCheck;
                                    mIsStepInProgress = false;
                                }
                                break;
                            case State.PrerequisiteCheck:
                                {
                                    mIsStepInProgress = true;
                                    // The DNS check never fails the install. It only fills
                                    // DnsWarning for the window to show.
                                    CheckDnsServers();
                                    DoPrerequisiteCheck();
                                    // Assigned even when DoPrerequisiteCheck set mErrorMessage.
                                    // The error branch on the next pass replaces it with Exit
                                    // before any download starts.
                                    mCurrentState = State.DownloadAndVerify;
                                    mIsStepInProgress = false;
                                }
                                break;

                            case State.DownloadAndVerify:
                                {
                                    mIsStepInProgress = true;
                                    DoDownloadAndVerify();
                                    // If the download failed, ran out of disk space or was
                                    // cancelled, mErrorMessage is set, and the next pass goes to
                                    // Exit instead of extracting.
                                    mCurrentState = State.Install;
                                    mIsStepInProgress = false;
                                }
                                break;

                            case State.Install:
                                {
                                    mIsStepInProgress = true;
                                    DoInstall();
                                    mCurrentState = State.CleanUp;
                                    mIsStepInProgress = false;
                                }
                                break;

                            case State.Uninstall:
                                {
                                    // Cancelling is switched off before any file is removed, and
                                    // it stays off in CleanUp, StartLauncher and Exit.
                                    AllowCancelling = false;
                                    mIsStepInProgress = true;
                                    DoUninstall();
                                    mCurrentState = State.CleanUp;
                                    mIsStepInProgress = false;
                                }
                                break;

                            case State.CleanUp:
                                {
                                    AllowCancelling = false;
                                    mIsStepInProgress = true;
                                    DoCleanup();

                                    if (!mFailed)
                                    {
                                        // Runs after a successful install or uninstall, on
                                        // whatever install location the registry lookup returns at
                                        // this point.
                                        Utils.ResetInstallFolderPermissions(BuildInformation.GetInstallLocation()); // fix for CR 51961
                                    }

                                    // An uninstall has nothing to launch, so it goes straight to
                                    // Exit.
                                    mCurrentState = IsUninstalling ? State.Exit : State.StartLauncher;
                                    mIsStepInProgress = false;
                                }
                                break;

                            case State.StartLauncher:
                                {
                                    AllowCancelling = false;
                                    mIsStepInProgress = true;
                                    if (!mFailed)
                                    {
                                        DoStartLauncher();
                                    }

                                    mCurrentState = State.Exit;
                                    mIsStepInProgress = false;
                                }
                                break;

                            // Done with installer steps
                            case State.Exit:
                                {
                                    AllowCancelling = false;
                                    mIsStepInProgress = true;
                                    // Cleared before the dispatcher call, so the while loop stops
                                    // after this pass even though the state does not change again.
                                    mIsRunning = false;

                                    Logger.LogPersistentEvent(this.IsUninstalling ? "Uninstall" : "Install", mFailed ? "Failed" : "Success");

                                    // Invoke is synchronous: the worker waits while the completion
                                    // dialog is shown and closed on the UI thread, and only then
                                    // does Shutdown run. The "Uninstall Complete" dialog appears
                                    // only after an uninstall that did not fail.
                                    mDispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(delegate  // invoke a synchronous status update
                                        {
                                            if (this.IsUninstalling && !mFailed) 
                                            { 
                                                DialogHelper.ShowMessageDialog(
                                                    "Uninstall Complete", 
                                                    string.Format("{0} has been removed from your computer.", BuildInformation.ProductIdentifierDisplay)); 
                                            }
                                            Application.Current.Shutdown(0);
                                        }));

                                    mIsStepInProgress = false;
                                }
                                break;
                            default:
                                // Each declared State has a case, so this runs only for a value
                                // outside the enum. The catch below turns it into an error message
                                // and Exit.
                                throw new Exception("Unkown state");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from a step becomes a fatal error. mIsStepInProgress may still
                    // be true at this point, and the error branch clears it on the next pass.
                    mErrorMessage = "An error occurred during installation: " + e.Message;
                }
            }
        }

        /// <summary>
        /// Validates the installation options prior to performing any installation work
        /// </summary>
        private void DoGetInstallOptions()
        {
            StatusMessage = string.Format("Initializing the {0} installer...", BuildInformation.ProductIdentifierDisplay);

            if (string.IsNullOrEmpty(InstallDirectory))
            {
                mErrorMessage = "Invalid install directory.";
                return;
            }

            if (!BuildInformation.CreateInstallRegistryKeyRoot())
            {
                mErrorMessage = string.Format("Could not create the required {0} registry keys.", BuildInformation.ProductIdentifierDisplay);
                return;
            }

            if (!BuildInformation.SetInstallLocation(InstallDirectory))
            {
                mErrorMessage = "Could not set the install location in the registry.";
                return;
            }

            if (!BuildInformation.SetInstalledSettingsDirectory(SettingsDirectory))
            {
                mErrorMessage = "Could not set the cache location in the registry.";
                return;
            }

            if (!BuildInformation.SetInstallerTempDownloadDirectory(TempDownloadDirectory))
            {
                mErrorMessage = "Could not set the temp download location in the registry.";
                return;
            }

            Logger.LogLine("Installing to " + InstallDirectory);
        }

        /// <summary>
        /// DoPrerequisiteCheck
        /// </summary>
        private void DoPrerequisiteCheck()
        {
            StatusMessage = "Checking prerequisites...";

            AllowCancelling = false;

            IsProgressIndeterminate = true;

            try
            {
                // An empty build identifier is taken to mean the build information did not load.
                // The throw is caught just below, so its text becomes part of the error shown.
                if (string.IsNullOrEmpty(BuildInformation.Instance.BuildIdentifier))
                {
                    throw new Exception("Are you connected to the Internet?");
                }
            }
            catch (Exception loadBuildExcept)
            {
                mErrorMessage = "There was an issue loading the required build information.\n\n" + loadBuildExcept.Message;
                return;
            }

            // Policy for the 32-bit runtime: a non-zero exit code only warns and installation goes
            // on, while any exception, including the user declining the elevation prompt, is
            // fatal.
            if (!BuildInformation.IsCppRedistX86Installed())
            {
                try
                {
                    StatusMessage = "Extracting Visual C++ 2008 SP1 32-bit redistributable...";
                    // The embedded installer is saved to disk, and the path returned is started as
                    // a process.
                    string executablePath = FileHelper.SaveExecutable(Properties.Resources.vcredist_x86);


                    Process cppInstallerProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo(executablePath)
                        {
                            // /qb!               
                            // display basic UI, can't press cancel
                            Arguments = "/qb!"
                        }
                    };

                    StatusMessage = "Installing Visual C++ 2008 SP1 32-bit redistributable.  This may take a few minutes...";
                    cppInstallerProcess.Start();

                    // Polls until the process exits, because ExitCode can only be read after exit.
                    // The 1 ms sleep keeps the poll from spinning a core at full speed.
                    while (!cppInstallerProcess.HasExited)
                    {
                        Thread.Sleep(1);
                    }

                    if (cppInstallerProcess.ExitCode != 0)
                    {
                        mWarningMessage = string.Format("The Visual C++ 2008 SP1 32-bit redistributable did not install correctly.  {0} will continue to install, but you should remedy this issue or the game may not run correctly.", BuildInformation.ProductIdentifierDisplay);
                    }
                    else
                    {
                        // Recorded only on exit code 0, so the check above finds the runtime
                        // missing again after a failed attempt.
                        BuildInformation.SetCppRedistX86Installed();
                    }
                }
                catch (Exception vsCheckExcept)
                {
                    // This native error code is the one the code treats as the user declining to
                    // start the installer. Any other exception for the 32-bit runtime is also
                    // fatal.
                    if (vsCheckExcept is Win32Exception && (vsCheckExcept as Win32Exception).NativeErrorCode == 1223)
                    {
                        mErrorMessage = string.Format("You cancelled installation of the Visual C++ 2008 SP1 32-bit redistributable.  This is required for {0} to run.  Exiting installation.", BuildInformation.ProductIdentifierDisplay);
                    }
                    else
                    {
                        mErrorMessage = "An unexpected error occurred while installing the Visual C++ 2008 SP1 32-bit redistributable" + "\n" + vsCheckExcept.Message;
                    }
                    return;
                }
            }

            try
            {
                // For the 64-bit runtime the try also covers the OS check. Here only the declined
                // start is fatal; any other exception becomes a warning and the checks go on.
                if (BuildInformation.Is64BitOperatingSystem() && !BuildInformation.IsCppRedistX64Installed())
                {
                    StatusMessage = "Extracting Visual C++ 2008 SP1 64-bit redistributable...";
                    string executablePath = FileHelper.SaveExecutable(Properties.Resources.vcredist_x64);

                    Process cppInstallerProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo(executablePath)
                        {
                            // /qb!               
                            // display basic UI, can't press cancel
                            Arguments = "/qb!"
                        }
                    };

                    StatusMessage = "Installing Visual C++ 2008 SP1 64-bit redistributable.  This may take a few minutes...";
                    cppInstallerProcess.Start();

                    while (!cppInstallerProcess.HasExited)
                    {
                        Thread.Sleep(1);
                    }

                    if (cppInstallerProcess.ExitCode != 0)
                    {
                        mWarningMessage = string.Format("The Visual C++ 2008 SP1 64-bit redistributable did not install correctly.  {0} will continue to install, but you should remedy this issue or the game may not run correctly.", BuildInformation.ProductIdentifierDisplay);
                    }
                    else
                    {
                        BuildInformation.SetCppRedistX64Installed();
                    }
                }
            }
            catch (Exception vsCheckExcept)
            {
                if (vsCheckExcept is Win32Exception && (vsCheckExcept as Win32Exception).NativeErrorCode == 1223)
                {
                    mErrorMessage = string.Format("You cancelled installation of the Visual C++ 2008 SP1 64-bit redistributable.  This is required for {0} to run.  Exiting installation.", BuildInformation.ProductIdentifierDisplay);
                    return;
                }
                else
                {
                    mWarningMessage = "An unexpected error occurred while installing the Visual C++ 2008 SP1 64-bit redistributable" + "\n" + vsCheckExcept.Message;
                }
            }


            // DirectX uses WaitForExit instead of polling. Its exit code is only logged, and the
            // component is marked installed whatever that code is.
            if (!BuildInformation.IsDirectXInstalled())
            {
                try
                {
                    StatusMessage = "Extracting DirectX 9.0c redistributable...";
                    string executablePath = FileHelper.SaveExecutable(Properties.Resources.dxwebsetup);

                    Process dxInstallerProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo(executablePath)
                        {
                            Arguments = "/Q"
                        }
                    };

                    StatusMessage = "Installing DirectX 9.0c redistributable.  This may take a few minutes...";
                    dxInstallerProcess.Start();
                    dxInstallerProcess.WaitForExit();

                    Logger.LogLine(String.Format("DirectX installer exit code is {0}", dxInstallerProcess.ExitCode));

                    BuildInformation.SetDirectXInstalled();
                }
                catch (Exception directXCheckExcept)
                {
                    // Unlike the other cancel branches, this one has no return, so the codec check
                    // below still runs in this call. The error takes effect when the loop next
                    // checks mErrorMessage.
                    if (directXCheckExcept is Win32Exception && (directXCheckExcept as Win32Exception).NativeErrorCode == 1223)
                    {
                        mErrorMessage = string.Format("You cancelled installation of the DirectX 9.0c redistributable.  This is required for {0} to run.  Exiting installation.", BuildInformation.ProductIdentifierDisplay);
                    }
                    else
                    {
                        mWarningMessage = "An unexpected error occurred while installing the DirectX 9.0c redistributable" + "\n" + directXCheckExcept.Message;
                    }
                }
            }

            // Brings the installer window back to the front after an external setup program has
            // run, using a synchronous call on the window's dispatcher.
            ActivateMainWindow();

            // The codecs follow the same policy as the 32-bit runtime: a non-zero exit code only
            // warns, while an exception sets an error and returns.
            if (!BuildInformation.IsXiphCodecsInstalled())
            {
                try
                {
                    StatusMessage = "Installing Xiph Video Codecs...";
                    string executablePath = FileHelper.SaveExecutable(Properties.Resources.opencodecs_0_85_17777);

                    Process xiphCodecsInstallerProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo(executablePath)
                        {
                            Arguments = "/S"
                        }
                    };

                    StatusMessage = "Installing Xiph Video Codecs.  This may take a few minutes...";
                    xiphCodecsInstallerProcess.Start();

                    while (!xiphCodecsInstallerProcess.HasExited)
                    {
                        Thread.Sleep(1);
                    }

                    if (xiphCodecsInstallerProcess.ExitCode != 0)
                    {
                        mWarningMessage = string.Format("The Xiph Video Codecs did not install correctly.  {0} will continue to install, but you should remedy this issue or the game may not run correctly.", BuildInformation.ProductIdentifierDisplay);
                    }
                    else
                    {
                        BuildInformation.SetXiphCodecsInstalled();
                    }
                }
                catch (Exception xiphCodecsExcept)
                {
                    if (xiphCodecsExcept is Win32Exception && (xiphCodecsExcept as Win32Exception).NativeErrorCode == 1223)
                    {
                        mErrorMessage = string.Format("You cancelled installation of the Xiph video codecs.  This is required for {0} to run.  Exiting installation.", BuildInformation.ProductIdentifierDisplay);
                    }
                    else
                    {
                        mErrorMessage = "An unexpected error occurred while installing the Xiph video codecs" + "\n" + xiphCodecsExcept.Message;
                    }
                    return;
                }
            }

            ActivateMainWindow();

            // Reached only when no earlier return was taken, so the bar returns to determinate
            // mode and cancelling is re-enabled only after all four checks have run.
            IsProgressIndeterminate = false;

            AllowCancelling = true;
        }

        /// <summary>
        /// Scans the DNS servers of each network interface that is up. The first listed public
        /// resolver found sets DnsWarning, logs it and returns, so at most one warning is produced
        /// per call. With no match, DnsWarning keeps its previous value. Any exception while
        /// reading adapters is logged and ignored.
        /// </summary>
        private void CheckDnsServers()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties ipProperties = ni.GetIPProperties();

                        foreach (System.Net.IPAddress dnsAddr in ipProperties.DnsAddresses)
                        {
                            string dnsIpString = dnsAddr.ToString();

                            // Google: 8.8.8.8, 8.8.4.4 
                            // OpenDNS: 208.67.222.222, 208.67.220.220

                            const string google = "You are using Google DNS. This may negatively impact your download speeds.";
                            const string opendns = "You are using OpenDNS. This may negatively impact your download speeds.";
                            // Compared as text, so only these exact IPv4 strings match.
                            if (dnsIpString.Equals("8.8.8.8") || dnsIpString.Equals("8.8.4.4"))
                            {
                                DnsWarning = google;
                                Logger.LogLineAndPersistentEvent("DNS", DnsWarning);
                                return; // Only warn once
                            }
                            else if (dnsIpString.Equals("208.67.222.222") || dnsIpString.Equals("208.67.220.220"))
                            {
                                DnsWarning = opendns;
                                Logger.LogLineAndPersistentEvent("DNS", DnsWarning);
                                return; // Only warn once
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogLine("An error occurred while checking DNS settings: " + e.Message);
            }
        }

        /// <summary>
        /// Does nothing until StartInstallerThread has set mMainWindow. Otherwise it blocks the
        /// worker thread until Activate has run on the window's own dispatcher.
        /// </summary>
        private void ActivateMainWindow()
        {
            if (mMainWindow != null)
            {
                mMainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(delegate  // invoke a synchronous status update
                    {
                        mMainWindow.Activate();
                    }));
            }
        }

        /// <summary>
        /// Gets the bundle, from beside the executable or by download, and checks its MD5. Up to
        /// three attempts are made, and the user is asked before each retry. A successful pass
        /// reaches the final break. Running out of disk space, a third failure or a declined retry
        /// sets mErrorMessage and leaves the loop, and the caller then moves to Exit.
        /// </summary>
        private void DoDownloadAndVerify()
        {
            int attemptCount = 0;

            // The increment runs on continue. Trace: attempt 0 fails and the user is asked,
            // attempt 1 fails and the user is asked again, then attempt 2 fails and gives up. The
            // retry question is therefore shown at most twice.
            for (; ; ++attemptCount)
            {
                try
                {
                    string installerBundleUrl = BuildInformation.Instance.InstallerUrl;
                    string expectedBundleChecksum = null;

                    Logger.LogLine("Downloading install bundle from " + installerBundleUrl);

                    // Determine whether we're using the locally downloaded installer bundle, or if we're grabbing it remotely as usual
                    string installerAssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // The local path is used only when all three sidecar files exist; if any one
                    // is missing, the bundle is downloaded.
                    if (!string.IsNullOrEmpty(installerAssemblyPath)
                        && File.Exists(Path.Combine(installerAssemblyPath, "FirefallInstaller.7z"))
                        && File.Exists(Path.Combine(installerAssemblyPath, "FirefallInstaller.ver"))
                        && File.Exists(Path.Combine(installerAssemblyPath, "FirefallInstaller_md5")))
                    {
                        expectedBundleChecksum = FileHelper.ReadFully(Path.Combine(installerAssemblyPath, "FirefallInstaller_md5")).Trim();

                        string[] versionFileLines = File.ReadAllLines(Path.Combine(installerAssemblyPath, "FirefallInstaller.ver"));
                        // The first line is the version. An empty .ver file makes this index
                        // throw, and the catch below counts that as a failed attempt.
                        mLocalBundleVersion = versionFileLines[0].Trim();
                        if (versionFileLines.Length > 1 && !uint.TryParse(versionFileLines[1].Trim(), out mLocalPatchLevel))
                        {
                            Logger.LogLine(string.Format("Could not parse patch level string: {0}", versionFileLines[1]));
                        }

                        mInstallerBundleTempPath = Path.Combine(installerAssemblyPath, "FirefallInstaller.7z");

                        mIsInstallerBundleLocal = true;
                        // VersionBeingInstalled is computed from mIsInstallerBundleLocal, so its
                        // change has to be announced by hand.
                        RaisePropertyChangedEvent("VersionBeingInstalled");

                        Logger.LogPersistentEvent("Install", string.Format("Using local bundle version {0}", mLocalBundleVersion));
                        Logger.LogLine(string.Format("Using manually downloaded bundle from \"{0}\" for version {1}", Path.Combine(installerAssemblyPath, "FirefallInstaller.7z"), mLocalBundleVersion));
                    }
                    else // Normal remote download path
                    {
                        long expectedBundleLengthBytes = FileHelper.GetExpectedContentLength(installerBundleUrl);

                        var driveInfo = new DriveInfo(Directory.GetDirectoryRoot(TempDownloadDirectory));
                        // Requires 1.5 times the bundle size free on the temp directory's drive.
                        // For example, a 2,048 MB bundle needs 3,072 MB. A shortfall breaks out at
                        // once with an error and is not retried.
                        if (driveInfo.AvailableFreeSpace < (expectedBundleLengthBytes * 1.5))
                        {
                            mErrorMessage = string.Format("You do not have enough free space on your {0} drive to download the installer bundle.\n\nYou need {1:###,###,###,###,###.##} MB of free space and you only have {2:###,###,###,###,###.##} MB available.\nPlease free up space or change your temp download directory in the advanced options.", driveInfo.RootDirectory.Name, expectedBundleLengthBytes * 1.5 / 1024.0 / 1024.0, driveInfo.AvailableFreeSpace / 1024f / 1024f);
                            break;
                        }

                        Utils.LogResolverIdentity();
                        StatusMessage = "Downloading the installer bundle...";
                        Logger.LogLine("Downloading the installer bundle for " + VersionBeingInstalled + " from " + installerBundleUrl);
                        mInstallerBundleTempPath = Path.Combine(TempDownloadDirectory, FileHelper.GenerateBuildSpecificFileName("FirefallInstaller", "7z", BuildInformation.Instance));
                        Logger.LogPersistentEvent("Install", "Start bundle download");

                        // Download the multiple-file checksum md5 file
                        string catalogFileContents = FileHelper.DownloadSingleFile(BuildInformation.Instance.InstallerPartMd5Url);
                        expectedBundleChecksum = FileHelper.DownloadFileAsString(BuildInformation.Instance.InstallerMd5Url);

                        DeploymentCommon.Downloads.ThreadedFileDownloader bundleDownloadWorker = new DeploymentCommon.Downloads.ThreadedFileDownloader(installerBundleUrl, mInstallerBundleTempPath, expectedBundleChecksum, catalogFileContents);

                        CurrentDownloadStartTime = DateTime.Now;

                        // Start the async download
                        bundleDownloadWorker.DoFileDownload(InstallerDownloadProgressUpdated);

                        Logger.LogPersistentEvent("Install", "Bundle download complete");
                        Logger.LogLine("Finished downloading the installer bundle");
                    }

                    // The checksum pass reports no progress, so the bar switches to indeterminate.
                    IsProgressIndeterminate = true;

                    StatusMessage = "Verifying installer bundle...";

                    // For a remote bundle, the expected checksum is fetched again just before the
                    // compare. A local bundle keeps the value read from its md5 file.
                    if (!mIsInstallerBundleLocal)
                    {
                        expectedBundleChecksum = FileHelper.DownloadFileAsString(BuildInformation.Instance.InstallerMd5Url);
                    }

                    // An empty checksum throws and counts as a failed attempt, like a mismatch
                    // does.
                    if (string.IsNullOrEmpty(expectedBundleChecksum))
                    {
                        throw new Exception("Empty installer bundle checksum");
                    }

                    expectedBundleChecksum = expectedBundleChecksum.Trim();

                    string bundleActualChecksum = FileHelper.GetMd5Hash(mInstallerBundleTempPath);
                    // An exact string compare, so the md5 file's text must match GetMd5Hash's
                    // output character for character after trimming.
                    if (bundleActualChecksum != expectedBundleChecksum)
                    {
                        string bundleOriginServer = "Unknown";
                        try
                        {
                            // The host lookup only feeds the log line below. If it fails,
                            // bundleOriginServer stays "Unknown" and verification goes on to throw
                            // as usual.
                            Uri bundleUri = new Uri(BuildInformation.Instance.InstallerUrl);
                            IPAddress resolvedServerAddress = Dns.GetHostEntry(bundleUri.Host).AddressList[0];
                            bundleOriginServer = string.Format("\"{0}\" ({1})", resolvedServerAddress, bundleUri.Host);
                        }
                        catch (Exception dnsExcept)
                        {
                            Logger.LogLine("Could not identify remote download host: " + dnsExcept.Message);
                        }

                        Logger.LogLine(string.Format("Downloaded a corrupt file from {0}.  Expected MD5 is {1}, but we got {2}", bundleOriginServer, expectedBundleChecksum, bundleActualChecksum));
                        Logger.LogPersistentEvent("Install", string.Format("Downloaded a corrupt file from {0}.  Expected MD5 is {1}, but we got {2}", bundleOriginServer, expectedBundleChecksum, bundleActualChecksum));


                        // Don't delete a manually downloaded local bundle
                        if (!mIsInstallerBundleLocal)
                        {
                            // Deleting the corrupt download makes the next attempt fetch a fresh
                            // copy. A local bundle is kept, so a retry checks the same file again.
                            File.Delete(mInstallerBundleTempPath);
                        }

                        throw new Exception("Installer bundle verification failed.  The bundle is corrupt.\n\nYou may want to try the \"full\" installer option at http://beta.download-site.example");
                    }

                    // Only reached when the checksums match, so DoCleanup may delete the bundle
                    // later.
                    mIsInstallerBundleDownloadVerifiedComplete = true;
                }
                catch (Exception e)
                {
                    // Three tries max
                    if (attemptCount >= 2)
                    {
                        mErrorMessage = "Failed to download the installation files 3 times.  Please resolve the issue and try again later.\n\nYou may want to try the \"full\" installer option at http://beta.download-site.example\n\n" + e.Message;
                        break;
                    }

                    // The retry question runs synchronously on the UI thread. The lambda writes
                    // exitLoop, and that write is visible here after Invoke returns. Answering no
                    // sets the cancel error and ends the loop.
                    bool exitLoop = false;
                    mDispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                    {
                        string msg = string.Format("There was an error {1} the installer files.\n{0}\n\nWould you like to try again?", e.Message, mIsInstallerBundleLocal ? "verifying" : "downloading");
                        if (!DialogHelper.ShowYesNoDialog("Download failed", msg))
                        {
                            exitLoop = true;
                            mErrorMessage = "The installation was canceled.";
                        }
                    }));

                    if (exitLoop) break;

                    // Goes back to the loop header, which increments attemptCount before the next
                    // try.
                    continue;
                }

                // Reached only after a successful verification, ending the retry loop.
                break;
            }
        }

        /// <summary>
        /// Extraction reports a percentage, so the maximum is set back to 100 after the download
        /// left it at the file size. It is set before CompletionProgress so the clamp uses the new
        /// range.
        /// </summary>
        private void ExtractionProgressUpdate(FileHelper.ExtractionProgressUpdateEventArgs args)
        {
            IsProgressIndeterminate = false;
            CompletionProgressMax = 100L;
            CompletionProgress = args.PercentDone;
        }

        /// <summary>
        /// Called with each download progress update. It stores the values for polling, sizes the
        /// bar in bytes when the total is known, and builds the status line in kilobytes. For
        /// example, 5,242,880 of 10,485,760 bytes at 512.5 KB/s gives "Downloading the installer
        /// bundle: 5,120 / 10,240 KB downloaded, 512.50KB/sec".
        /// </summary>
        private void InstallerDownloadProgressUpdated(string downloadUrl, long totalFileSize, long bytesDownloaded, double kbPerSecond, string statusMessageOverride, bool isIndeterminate)
        {
            CurrentDownloadUrl = downloadUrl;
            CurrentTotalFileSize = totalFileSize;
            CurrentBytesDownloaded = bytesDownloaded;
            CurrentKbPerSecond = kbPerSecond;
            CurrentStatusMessageOverride = statusMessageOverride;

            IsProgressIndeterminate = isIndeterminate;
            if (!isIndeterminate)
            {
                // The maximum is set before the progress, so a bytes value above the old maximum
                // of 100 is not clamped down to it.
                CompletionProgressMax = totalFileSize;
                CompletionProgress = bytesDownloaded;
            }

            const string downloadingPart = "Downloading the installer bundle: ";
            const string outOf = " / ";
            const string kbDown = " KB downloaded, ";
            const string kbPerSec = "KB/sec";
            // The byte counts are divided by 1024 with integer truncation. Because the patterns
            // use only # digits, a count below 1 KB formats as an empty string. A non-empty
            // override replaces the whole text.
            StatusMessage = string.IsNullOrEmpty(statusMessageOverride) ?
                downloadingPart + string.Format("{0:###,###,###,###,###}", bytesDownloaded / 1024) + outOf + string.Format("{0:###,###,###,###,###}", totalFileSize / 1024) + kbDown + string.Format("{0:###,###,###.00}", kbPerSecond) + kbPerSec :
                statusMessageOverride;
        }

        /// <summary>
        /// Extracts the bundle into the install location that DoGetInstallOptions wrote, reporting
        /// progress through ExtractionProgressUpdate. It then records the version and patch level
        /// (from the .ver file for a local bundle, otherwise from the build information), updates
        /// the ini with the settings directory, and creates the shortcut and uninstaller entry. Any
        /// exception goes to the loop's catch.
        /// </summary>
        private void DoInstall()
        {
            IsProgressIndeterminate = true;
            StatusMessage = "Installing.  This can take several minutes...";
            FileHelper.DecompressFilesLzma(mInstallerBundleTempPath, BuildInformation.GetInstallLocation(), ExtractionProgressUpdate);

            // Update the registry entry for the game version number
            if (mIsInstallerBundleLocal)
            {
                BuildInformation.SetInstalledVersion(mLocalBundleVersion);
                BuildInformation.SetInstalledPatchLevel(mLocalPatchLevel.ToString());
            }
            else
            {
                BuildInformation.SetInstalledVersion(BuildInformation.Instance.BuildIdentifier);
                BuildInformation.SetInstalledPatchLevel(BuildInformation.Instance.PatchLevel);
            }
            BuildInformation.UpdateFirefallIni(SettingsDirectory);
            Utils.CreateShortcut();
            Utils.RegisterUninstaller();
        }


        /// <summary>
        /// Removes only known items. From the user-specified settings directory it deletes three
        /// subfolders and three files; from the install directory it deletes the system folder and
        /// the ini file. The install folder itself is removed only if nothing else is left in it,
        /// and the registry keys, shortcuts and uninstaller entry go last.
        /// </summary>
        private void DoUninstall()
        {
            var fullInstallPath = BuildInformation.GetInstallLocation();
            IsProgressIndeterminate = true;
            StatusMessage = string.Format("Uninstalling {0} from {1}...", BuildInformation.ProductIdentifierDisplay, fullInstallPath);

            // Clear personal settings and cache directory
            StatusMessage = "Clearing personal settings and cache directory...";
            var settingsDirectory = BuildInformation.Instance.UserSpecifiedSettingsDirectory; 
            Console.Out.WriteLine("settingsDirectory = {0}", settingsDirectory);
            // Only the user-specified directory is used here, not the default fallback that the
            // SettingsDirectory field uses. A null, empty or missing path skips the settings
            // cleanup entirely.
            if (!string.IsNullOrEmpty(settingsDirectory) && Directory.Exists(settingsDirectory))
            {
                String settingsSubdir;

                // Delete settings subfolders EXCEPT autosave folders

                settingsSubdir = Path.Combine(settingsDirectory, "awesomium");
                if (Directory.Exists(settingsSubdir))
                {
                    Directory.Delete(settingsSubdir, true);
                }

                settingsSubdir = Path.Combine(settingsDirectory, "cache");
                if (Directory.Exists(settingsSubdir))
                {
                    Directory.Delete(settingsSubdir, true);
                }

                settingsSubdir = Path.Combine(settingsDirectory, "ui_savedsettings");
                if (Directory.Exists(settingsSubdir))
                {
                    Directory.Delete(settingsSubdir, true);
                }

                // delete leftover settings files

                settingsSubdir = Path.Combine(settingsDirectory, "keybinds.json");
                if (File.Exists(settingsSubdir))
                {
                    File.Delete(settingsSubdir);
                }

                settingsSubdir = Path.Combine(settingsDirectory, "settings.con");
                if (File.Exists(settingsSubdir))
                {
                    File.Delete(settingsSubdir);
                }

                settingsSubdir = Path.Combine(settingsDirectory, "videosettings.ini");
                if (File.Exists(settingsSubdir))
                {
                    File.Delete(settingsSubdir);
                }
            }

            var systemDirectory = Path.Combine(fullInstallPath, "system");
            var firefallIniPath = Path.Combine(fullInstallPath, "firefall.ini");

            if (Directory.Exists(systemDirectory))
            {
                // Deleted recursively, so everything under the system folder goes, whatever it
                // contains.
                Directory.Delete(systemDirectory, true);
            }

            if (File.Exists(firefallIniPath))
            {
                File.Delete(firefallIniPath);
            }

            // if there are remaining files in the Firefall folder, we don't want to delete it
            if (Directory.Exists(fullInstallPath) && Directory.GetFileSystemEntries(fullInstallPath).Length == 0)
            {
                // Non-recursive, which is enough here because the check above found the folder
                // empty.
                Directory.Delete(fullInstallPath, false);
            }

            // fullInstallPath was read at the top, before the install registry keys are removed
            // here.
            BuildInformation.RemoveInstallRegistryKeyRoot();
            Utils.RemoveShortcuts();
            Utils.UnregisterUninstaller();
        }

        /// <summary>
        /// The temp bundle is removed only when it was downloaded, passed verification and still
        /// exists. A local bundle is never touched.
        /// </summary>
        private void DoCleanup()
        {
            StatusMessage = "Cleaning up temporary files...";

            if (!mIsInstallerBundleLocal && (mIsInstallerBundleDownloadVerifiedComplete && File.Exists(mInstallerBundleTempPath)))
            {
                File.Delete(mInstallerBundleTempPath);
            }
        }

        private void DoStartLauncher()
        {
            StatusMessage = string.Format("Starting up {0} and exiting the installer...", BuildInformation.ProductIdentifierDisplay);
            // Uses the install location as read at this point, the same one DoInstall extracted
            // into.
            Utils.StartFirefallLauncher(BuildInformation.GetInstallLocation());
        }

        /// <summary>
        /// Returns false after requesting shutdown when another installer instance holds the mutex
        /// or the user cancels, and true otherwise. The mutex is created only after the existence
        /// check, so this instance does not detect its own.
        /// </summary>
        private bool EnsureClientIsNotRunning()
        {
            if (Utils.MutexExists("FirefallInstaller"))
            {
                DialogHelper.ShowErrorDialog(string.Format("The {0} Installer is already running.  Exiting this instance.", BuildInformation.ProductIdentifierDisplay));
                Application.Current.Shutdown(0);
                return false;
            }
            
            mMutex = Utils.CreateNamedMutex("FirefallInstaller");

            string errorMessage;
            // Asks again each time the user presses OK while the launcher is still found running.
            // Cancel stops the installer.
            while (Utils.AreProcessesRunning(true, new string[] { "FirefallLauncher" }))
            {
                errorMessage = string.Format("It looks like {0} or the launcher is already running.\n\nPlease close that instance and click the Ok button to continue.", BuildInformation.ProductIdentifierDisplay);
                if (!DialogHelper.ShowOkCancelDialog(string.Format("{0} running", BuildInformation.ProductIdentifierDisplay), errorMessage))
                {
                    Application.Current.Shutdown(0);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true to tell the constructor to shut down, and false to go on with either a
        /// fresh install or an uninstall. An older-style uninstall key under the local machine hive
        /// blocks everything. A recorded version plus patch level offers an uninstall, and
        /// declining it returns true. With neither present, it returns false.
        /// </summary>
        private bool IsFirefallAlreadyInstalled()
        {
            // OpenSubKey returns null when the key is absent. The using declaration disposes the
            // key when the method returns.
            using var previousFirefallRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{F0AC7E06-D495-4eb1-B400-AB4313DD26A7}\");
            if (previousFirefallRegKey != null)
            {
                DialogHelper.ShowErrorDialog("A previous version of Firefall is already installed.  Please uninstall it first.\n\nThis can be done by choosing \"Uninstall a program\" or \"Add/Remove Programs\" in the Control Panel.  Find Firefall in the list of applications and choose to uninstall.");
                return true;
            }

            if (!string.IsNullOrEmpty(BuildInformation.GetInstalledVersion()) && !string.IsNullOrEmpty(BuildInformation.GetInstalledPatchLevel()))
            {
                bool uninstallSpecified = false;
                foreach (var arg in Environment.GetCommandLineArgs())
                {
                    // A case-insensitive substring test, so "/Uninstall" or "/UNINSTALL=1" also
                    // match. GetCommandLineArgs includes the program path as its first element,
                    // and that path is tested too.
                    if (arg.ToLowerInvariant().Contains("/uninstall"))
                    {
                        Logger.LogLine("Uninstall specified on the command line");
                        uninstallSpecified = true;
                        break;
                    }
                }

                if (uninstallSpecified || DialogHelper.ShowYesNoDialog(string.Format("Uninstall {0}", BuildInformation.ProductIdentifierDisplay), string.Format("{0} is already installed.  Would you like to uninstall it?", BuildInformation.ProductIdentifierDisplay)))
                {
                    // StartStateMachine reads IsUninstalling after GetInstallOptions to go to
                    // Uninstall instead of PrerequisiteCheck. The button text changes to match.
                    IsUninstalling = true;
                    InstallButtonText = "Uninstall";
                    return false;
                }
                else
                {
                    return true;
                }
                
            }

            return false;
        }

        #region Event Helpers
        /// <summary>
        /// Public, so properties without a setter, such as VersionBeingInstalled, can be announced
        /// by name from elsewhere. The event runs on whichever thread sets the property, which for
        /// state-machine updates is the worker thread. With no subscribers, nothing is raised.
        /// </summary>
        public void RaisePropertyChangedEvent(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
