using System;
using System.Linq;
using System.Windows.Forms;

namespace FwUpdateUI
{
    /// <summary>
    /// Class that represents the UI displayed via the systray
    /// </summary>
    class FwUpdateUISysTray : IFwUpdateUI, IDisposable
    {
        /// <summary>
        /// The length of time in milliseconds for which the balloon tip
        /// should be displayed. The minimum and maximum values are dictated
        /// by Windows.
        /// </summary>
        private const int BALLOON_DISPLAY_INTERVAL = 3000;

        /// <summary>
        /// Notification icon object
        /// </summary>
        private NotifyIcon notifIcon;

        /// <summary>
        /// CloseUI event, inherited from <c>IFwUpdateUI</c>.
        /// </summary>
        public event EventHandler<ApplicationCloseEventArgs> CloseUI;

        /// <summary>
        /// Passed to the error string lookup to indicate whether an error message was set.
        /// </summary>
        private int errorMessageSet;

        /// <summary>
        /// Class constructor.  Initializes and applies values to the notification icon object.
        /// </summary>
        public FwUpdateUISysTray()
        {
            // Create the notification icon that will be shown in the hidden icons and provide
            // visual feedback to the user about the progress of the firmware update process.
            notifIcon = new NotifyIcon();

            // In the case that the user hovers over the icon, this text will be shown at least
            // as a backup, if for some reason, the balloons being shown are not.
            notifIcon.Text = "Mobile Broadband Firmware Update";

            // This is the icon that will be shown of the icon. At the moment, it is
            // just the standard Windows icon that can be found on any application.exe
            notifIcon.Icon = new System.Drawing.Icon(System.Drawing.SystemIcons.Application, 40, 40);
        }

        /// <summary>
        /// Sets initial values for various states, etc. At this time, this
        /// function does nothing.
        /// </summary>
        public void InitializeFields()
        {
        }

        /// <summary>
        /// Sets initial values for various states, etc. At this time, this
        /// function does nothing.
        /// </summary>
        public void InitializeResetFields()
        {
        }

        /// <summary>
        /// Sets the icon, balloon title, and text to be visible to the user.
        /// </summary>
        public void MakeVisible()
        {
            ToolboxDebug.LogMsg("Displaying initial balloon");

            // After the icon being set visible, a balloon will be shown. As different events occur,
            // it will change the balloon title and text.
            notifIcon.Visible = true;
            // Each later change calls ShowBalloonTip again, so the balloon is shown anew on every
            // update rather than edited in place.
            ShowBalloon();
        }

        /// <summary>
        /// Updates the balloon title with a new percent complete of the firmware update.
        /// </summary>
        /// <param name="percent">The new percent value that should be shown on the balloon title. This
        /// value should be in the range [0,100].</param>
        public void SetPercent(int percent)
        {
            ToolboxDebug.LogMsg("Updating percent to " + percent.ToString());

            // The title carries only the percentage. Status and error messages go in the balloon
            // text, so the two parts are updated independently.
            UpdateTitle(UIText.TitleString(percent));
        }

        /// <summary>
        /// On successful firmware update, updates the balloon title to 100% and shows the
        /// appropriate text.
        /// </summary>
        /// <param name="time">The time taken to complete the update</param>
        public void SetSuccess(int time)
        {
            ToolboxDebug.LogMsg("Firmware update complete. Displaying final results and quitting.");

            // Forces the title to 100% before the result text, because the last progress value
            // reported may have been lower.
            SetPercent(100);

            // time is passed unchanged to UIText.ResultsString. The observers take it from the
            // UpdateTime registry value.
            UpdateText(UIText.ResultsString(time));

            // Asks the observer to close after one balloon interval of 3000 ms. Unlike the failure
            // paths, success does not block the calling thread first.
            OnCloseUI(new ApplicationCloseEventArgs(BALLOON_DISPLAY_INTERVAL));
        }

        /// <summary>
        /// At this time, this function does nothing
        /// </summary>
        public void SetSuccessPCIeReset()
        {
        }

        /// <summary>
        /// Displays the error that caused the firmware update process to fail.
        /// </summary>
        /// <param name="state">The state the process was in when the error occurred.</param>
        /// <param name="errorCode">The return value of the process.</param>
        public void SetFailure(int state, int errorCode)
        {
            ToolboxDebug.LogMsg("Firmware update failed. Displaying error.");
            // Callers pass the StateManager state, the fixed unrecoverable state 12, or -1 from
            // the reset observer, together with the Error value or 13.
            UpdateText(UIText.ErrorString(state, errorCode, errorMessageSet));

            // The notifications will be short but still allow the user to read it
            System.Threading.Thread.Sleep(BALLOON_DISPLAY_INTERVAL);

            // The Sleep above blocks the caller for 3000 ms, and it may be a timer or watcher
            // thread holding the UI lock. The observer's close handler then decides how much
            // further delay follows.
            OnCloseUI(new ApplicationCloseEventArgs(BALLOON_DISPLAY_INTERVAL));
        }

        /// <summary>
        /// Updates the balloon text with the current status of the firmware update.
        /// </summary>
        /// <param name="status">An index into <c>statusStrings</c>, that indicates
        /// from which status the new status string should be obtained.</param>
        public void SetStatus(int status)
        {
            ToolboxDebug.LogMsg("Updating status to " + status.ToString());
            // status is the StateManager state handed over by the state-change handler.
            // UIText.StatusString turns it into text.
            UpdateText(UIText.StatusString(status));
        }

        /// <summary>
        /// Those values are not shown in the systray variant of the UI.
        /// </summary>
        /// <param name="currentBytes"></param>
        /// <param name="totalBytes"></param>
        public void SetBytes(int currentBytes, int totalBytes)
        {
        }

        /// <summary>
        /// Those values are not shown in the systray variant of the UI.
        /// </summary>
        /// <param name="numFiles"></param>
        public void SetNumFiles(int numFiles)
        {
        }

        /// <summary>
        /// Those values are not shown in the systray variant of the UI.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="time"></param>
        public void SetDownloadTime(int bytes, int time)
        {
        }

        /// <summary>
        /// Displays the error code, state in which the process crashed, and the error
        /// message associated with the process, if any.
        /// </summary>
        /// <param name="state">The state the process was in when it stopped running.</param>
        /// <param name="errorCode">The return value of the process.</param>
        public void CallaRexCrash(int state, int errorCode)
        {
            ToolboxDebug.LogMsg("CallaRex crashed. Displaying error.");

            // Uses the same error lookup as SetFailure, so a vanished CallaRex process is reported
            // by its state and Error value.
            UpdateText(UIText.ErrorString(state, errorCode, errorMessageSet));

            // The notifications will be short but still allow the user to read it
            System.Threading.Thread.Sleep(BALLOON_DISPLAY_INTERVAL);

            OnCloseUI(new ApplicationCloseEventArgs(BALLOON_DISPLAY_INTERVAL));
        }

        /// <summary>
        /// Displays a message indicating that the firmware tool has crashed and could
        /// not complete the task.
        /// </summary>
        public void FdtCrash()
        {
            ToolboxDebug.LogMsg("FDT crashed. Displaying error.");

            // No state or error code is available here, so the message is fixed.
            UpdateText(UIText.FdtCrashString());
            // Same 3000 ms pause as the other failure paths, so the text can be read before the
            // close request.
            System.Threading.Thread.Sleep(BALLOON_DISPLAY_INTERVAL);

            OnCloseUI(new ApplicationCloseEventArgs(BALLOON_DISPLAY_INTERVAL));
        }

        /// <summary>
        /// Fires the <c>CloseUI</c> event.
        /// </summary>
        /// <param name="e"></param>
        public void OnCloseUI(ApplicationCloseEventArgs e)
        {
            // CloseUI is raised without a null check. An observer must subscribe before any method
            // that closes is called.
            CloseUI(this, e);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                notifIcon.Dispose();
            }
        }

        /// <summary>
        /// Causes the notification icon to no longer be visible
        /// </summary>
        public void Dispose()
        {
            // Disposing the NotifyIcon removes the icon from the notification area. Otherwise it
            // can remain there after the process ends.
            notifIcon.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the balloon text and shows the balloon
        /// </summary>
        /// <param name="textString"></param>
        private void UpdateText(string textString)
        {
            ToolboxDebug.LogMsg("Updating balloon text to " + textString);

            notifIcon.BalloonTipText = textString;
            // Setting the text alone does not change a balloon already on screen. It only appears
            // once the balloon is shown again.
            ShowBalloon();
        }

        /// <summary>
        /// Sets the balloon title and shows the balloon
        /// </summary>
        /// <param name="titleString"></param>
        private void UpdateTitle(string titleString)
        {
            notifIcon.BalloonTipTitle = titleString;
            // Same as UpdateText: the new title is visible only once the balloon is shown again.
            ShowBalloon();
        }

        /// <summary>
        /// Shows the balloon. ShowBalloonTip refuses an empty text, so the balloon appears only
        /// once a text has been set; an empty one, as for a state without a status string, is not
        /// shown.
        /// </summary>
        private void ShowBalloon()
        {
            if (!string.IsNullOrEmpty(notifIcon.BalloonTipText))
            {
                notifIcon.ShowBalloonTip(BALLOON_DISPLAY_INTERVAL);
            }
        }
    }
}
