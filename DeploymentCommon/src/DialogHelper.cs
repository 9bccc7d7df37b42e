/*
 * Shows message boxes and a folder picker, logging each message first. Every dialog goes through
 * InvokeOnOwner. Called from another thread, it runs the dialog synchronously on the owner
 * window's dispatcher; otherwise it runs the dialog in place. Either way, a worker thread that
 * asks blocks until the user answers.
 */
#region

using System;
using System.Windows;
using Microsoft.Win32;

#endregion

namespace DeploymentCommon
{
    /// <summary>
    /// The installer's dialogs. They may be called from any thread: each one runs on the owner
    /// window's dispatcher when there is an owner.
    /// </summary>
    public static class DialogHelper
    {
        /// <summary>
        /// While this is null, dialogs have no owner and run on whichever thread calls.
        /// </summary>
        public static Window MainWindow { get; set; }

        public static void ShowErrorDialog(string message)
        {
            ShowMessageBox("Error", message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowWarningDialog(string message)
        {
            ShowMessageBox("Warning", message, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowMessageDialog(string title, string message)
        {
            ShowMessageBox(title, message, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static bool ShowYesNoDialog(string title, string message)
        {
            // Only Yes gives true; any other result, such as closing the box, gives false.
            return ShowMessageBox(title, message, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static bool ShowOkCancelDialog(string title, string message)
        {
            // Only OK gives true, so a closed box reads as a cancel.
            return ShowMessageBox(title, message, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        /// <summary>
        /// The chosen folder, or null when the user cancels.
        /// </summary>
        public static string ShowFolderSelectionDialog(string initialFolder, string title)
        {
            return InvokeOnOwner(() =>
                                     {
                                         var dialog = new OpenFolderDialog
                                                          {
                                                              InitialDirectory = initialFolder,
                                                              Title = title
                                                          };
                                         // ShowDialog returns false or null when nothing is
                                         // chosen, and both map to null below.
                                         bool? chosen = MainWindow != null ? dialog.ShowDialog(MainWindow) : dialog.ShowDialog();
                                         return chosen == true ? dialog.FolderName : null;
                                     });
        }

        private static MessageBoxResult ShowMessageBox(string title, string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            // This is logged on the calling thread before the dialog shows, so the message reaches
            // the log even while the dialog waits.
            Logger.LogLine(string.Format("Dialog \"{0}\": {1}", title, message));
            return InvokeOnOwner(() => MainWindow != null
                                           ? MessageBox.Show(MainWindow, message, title, buttons, image)
                                           : MessageBox.Show(message, title, buttons, image));
        }

        private static T InvokeOnOwner<T>(Func<T> show)
        {
            // CheckAccess is false only on a thread other than the window's. Dispatcher.Invoke
            // then blocks until the dialog closes and hands back its result.
            if (MainWindow != null && !MainWindow.Dispatcher.CheckAccess())
            {
                return MainWindow.Dispatcher.Invoke(show);
            }
            return show();
        }
    }
}
