using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace FwUpdateUI
{
    /// <summary>
    /// Detailed view with a progress bar, percent, status, file and byte counts, and a timed log of
    /// state changes. Setters may be called from worker threads, so each Update helper marshals to
    /// the UI thread with Invoke.
    /// </summary>
    public class FwUpdateUIForm : Form, IFwUpdateUI
    {
        // message set used for error text
        private int errorMessageSet = UIText.ADVANCED_MESSAGES;
        private IContainer components;
        private ProgressBar bytesDownloadedProgressBar;
        private Label status;
        private Label fileCount;
        private Label byteCount;
        private Label PercentLabel;
        private const int WINDOW_SPACING_MARGIN = 10;
        private enum WindowLocation { TOP, LEFT, RIGHT };
        private enum State { NotStarted };
        private RichTextBox StatusLogBox;
        /// <summary>
        /// Delay in ms handed to CloseUI after success: 10 s here, against 3 s in the simple form.
        /// </summary>
        private const int SHOW_RESULTS_INTERVAL = 10000;
        /// <summary>
        /// Set only after a failure or crash, so a click can close the window. Success closes
        /// through CloseUI instead.
        /// </summary>
        public bool closeOnClick { get; set; }
        public event EventHandler<ApplicationCloseEventArgs> CloseUI;

        /// <summary>
        /// Begin and end of the state currently being logged; previousState names that state for
        /// its closing entry.
        /// </summary>
        private DateTime stateBeginTime;
        private DateTime stateEndTime;
        private int previousState;

        /// <summary>
        /// constructor
        /// </summary>
        public FwUpdateUIForm()
        {
            // NotStarted makes the first SetStatus skip the closing log entry, because no state
            // has begun yet.
            previousState = (int)State.NotStarted;
            
            closeOnClick = false;

            InitializeComponent();
            CalculateLocation();
        }


        /// <summary>
        /// Position the window at the top right or bottom right corner of the
        /// screen depending taskbar configuration
        /// </summary>
        private void CalculateLocation()
        {
            // A working area that starts below the screen top means the taskbar is docked there.
            // Example: bounds top 0 and working area top 40 put the window at the top right.
            if (Screen.PrimaryScreen.WorkingArea.Top != Screen.PrimaryScreen.Bounds.Top)
            {
                // deatched from top of screen, assume taskbar is at the top, draw in top right
                UpdateLocation(WindowLocation.TOP);
            }
            else if (Screen.PrimaryScreen.WorkingArea.Left != Screen.PrimaryScreen.Bounds.Left)
            {
                // deatched from left of screen, assume taskbar is at the left, draw in bottom left
                UpdateLocation(WindowLocation.LEFT);
            }
            else
            {
                // assume taskbar is on bottom of screen, draw in bottom right
                UpdateLocation(WindowLocation.RIGHT);
            }
        }

        /// <summary>
        /// Make an initial log entry for the beginning of a state
        /// - This will not update the times
        /// </summary>
        private void LogStateBegin(int status, DateTime beginTime)
        {
            ToolboxDebug.LogMsg("Making initial state log entry for state " + UIText.StatusString(status));
            // Begin entry. For example, a state starting at 9:05:03.120 is logged as "9:05:03.120
            // + " followed by the state text.
            UpdateStatusLog(string.Format("{0} + {1}", beginTime.ToString("h:mm:ss.fff"), UIText.StatusString(status))); 
        }

        /// <summary>
        /// Make a closing log entry for the end of a sate
        /// - Assumes it will only happen after LogStateBegin entry has been made
        /// </summary>
        private void LogStateEnd(int status, DateTime beginTime, DateTime endTime)
        {
            ToolboxDebug.LogMsg("Making closing state log entry for state " + UIText.StatusString(status));
            // End entry with the state's duration; any fraction of a millisecond is cut off.
            // Example: begin 9:05:03.120 and end 9:05:04.370 give "9:05:04.370 ‒ ", the state
            // text, then "(1250 ms)". The separator is not an ASCII hyphen.
            UpdateStatusLog(String.Format("{0} ‒ {1} ({2} ms)", endTime.ToString("h:mm:ss.fff"), UIText.StatusString(status), (int)(endTime - beginTime).TotalMilliseconds));
        }

        /// <summary>
        /// Initialize all UI fields
        /// </summary>
        public void InitializeFields()
        {
            // Leave status box text unchanged
        }

        /// <summary>
        /// Initialize all UI fields to default text after a reset
        /// (eg. before a new firmware download)
        /// </summary>
        public void InitializeResetFields()
        {
            // nothing custom to do here
        }

        /// <summary>
        /// Opens the form
        /// </summary>
        public void MakeVisible()
        {
            Show();
        }


        /// <summary>
        /// Set percentage in UI
        /// </summary>
        /// <param name="percent">Percent to set UI to</param>
        public void SetPercent(int percent)
        {
            ToolboxDebug.LogMsg("Setting percent to " + percent.ToString());

            UpdateWindow(UIText.TitleString(percent));
            UpdatePercentLabel(String.Format("{0}%", percent));
            UpdateProgressBarPosition(percent);
        }

        /// <summary>
        /// Set success in UI
        /// </summary>
        /// <param name="time">Update time</param>
        public void SetSuccess(int time)
        {
            // The end time is taken before the UI updates, so the logged duration does not include
            // them.
            stateEndTime = DateTime.Now;
            ToolboxDebug.LogMsg("Firmware update complete. Displaying final results and quitting.");

            // Forces a full bar and the 100% title, whatever percent was last reported.
            SetPercent(100);
            UpdateStatus(UIText.ResultsString(time));

            // Closes the log entry opened by the last SetStatus.
            LogStateEnd(previousState, stateBeginTime, stateEndTime);
        
            OnCloseUI(new ApplicationCloseEventArgs(SHOW_RESULTS_INTERVAL));
        }

        /// <summary>
        /// Set PCIe reset success in UI
        /// </summary>
        public void SetSuccessPCIeReset()
        {
            // nothing to do here
        }

        /// <summary>
        /// Set failure in UI
        /// </summary>
        /// <param name="status">Firmware state when error occured</param>
        /// <param name="errorCode">Error that occured</param>
        public void SetFailure(int status, int errorCode)
        {
            stateEndTime = DateTime.Now;

            ToolboxDebug.LogMsg("Firmware update failed. Displaying error.");
            UpdateStatus(UIText.ErrorString(status, errorCode, errorMessageSet));
            LogStateEnd(previousState, stateBeginTime, stateEndTime);
        
            // No CloseUI request is made here, so the error stays on screen until the user clicks
            // the window.
            closeOnClick = true;
        }

        /// <summary>
        /// Set current status in UI
        /// </summary>
        /// <param name="status">Status to set</param>
        public void SetStatus(int status)
        {
            stateEndTime = DateTime.Now;
            if (previousState != (int)State.NotStarted)
            {
                LogStateEnd(previousState, stateBeginTime, stateEndTime);
            }

            ToolboxDebug.LogMsg("Setting status to " + status.ToString());
            UpdateStatus(UIText.StatusString(status));
            // The end of one state is the start of the next, so consecutive entries share a
            // timestamp.
            stateBeginTime = stateEndTime;
            LogStateBegin(status, stateBeginTime);
            // Updated last so that SetSuccess or SetFailure close the state that has just begun.
            previousState = status;

        }

        /// <summary>
        /// Set Bytes Downloaded in UI
        /// </summary>
        /// <param name="currentBytes">Amount of firmware bytes downloaded</param>
        /// <param name="totalBytes">Total firmware bytes to download</param>
        public void SetBytes(int currentBytes, int totalBytes)
        {
            ToolboxDebug.LogMsg("Setting bytes to " + currentBytes.ToString() + " / " + totalBytes.ToString());
            UpdateByteCount(UIText.BytesString(currentBytes, totalBytes));
        }

        /// <summary>
        /// Set number of files in UI
        /// </summary>
        /// <param name="numFiles">number of files to download from this firmware update</param>
        public void SetNumFiles(int numFiles)
        {
            ToolboxDebug.LogMsg("Setting number of files to " + numFiles.ToString());
            UpdateNumFiles(UIText.FileString(numFiles));
        }

        /// <summary>
        /// Set download time in UI
        /// </summary>
        /// <param name="bytes">number of bytes downloaded</param>
        /// <param name="time">time (in ms) to download firmware update</param>
        public void SetDownloadTime(int bytes, int time)
        {
            // this function will display the download time as bytes/second if appropriate
            UpdateByteCount(UIText.DownloadTimeString(bytes, time));
        }

        /// <summary>
        /// Close UI window using CallaRex error message
        /// </summary>
        /// <param name="state">Last state of CallaRex</param>
        /// <param name="errorCode">last error encountered</param>
        public void CallaRexCrash(int state, int errorCode)
        {
            ToolboxDebug.LogMsg("CallaRex is not running. Shutting down.");
            UpdateStatus(UIText.ErrorString(state, errorCode, errorMessageSet));
            
            closeOnClick = true;
        }

        /// <summary>
        /// Display FDT crash string in UI
        /// </summary>
        public void FdtCrash()
        {
            ToolboxDebug.LogMsg("FDT is not running. Shutting down.");
            UpdateStatus(UIText.FdtCrashString());
            
            closeOnClick = true;
        }

        public void OnCloseUI(ApplicationCloseEventArgs e)
        {
            // CloseUI needs a subscriber before any close path runs. The observer attaches one
            // right after creating the form.
            CloseUI(this, e);
        }

        /// <summary>
        /// Attempt to move the window to different locations on the screen depending on
        /// the taskbar settings. Must use this.Invoke if the current thread is different
        /// than the one the form was created in.
        /// </summary>
        /// <param name="loc">Desired location for the window</param>
        private void UpdateLocation(WindowLocation loc)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<WindowLocation>(UpdateLocation), new object[] { loc });
                return;
            }

            switch(loc)
            {
                case WindowLocation.TOP:
                    ToolboxDebug.LogMsg("Detected taskbar at top of screen. Positioning window at top-right of screen.");
                    // Example: working area right 1920, client width 300 and top 0 give x = 1920 −
                    // 310 = 1610 and y = 10. With no border, ClientSize matches the window size.
                    Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - (ClientSize.Width + WINDOW_SPACING_MARGIN),
                                               Screen.PrimaryScreen.WorkingArea.Top + WINDOW_SPACING_MARGIN);
                    break;
                case WindowLocation.LEFT:
                    ToolboxDebug.LogMsg("Detected taskbar on left of screen. Positioning window at bottom-left of screen.");
                    Location = new Point(Screen.PrimaryScreen.WorkingArea.Left + WINDOW_SPACING_MARGIN,
                                               Screen.PrimaryScreen.WorkingArea.Bottom - (ClientSize.Height + WINDOW_SPACING_MARGIN));
                    break;
                case WindowLocation.RIGHT:
                    ToolboxDebug.LogMsg("Positioning window at bottom-right of screen.");
                    Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - (ClientSize.Width + WINDOW_SPACING_MARGIN),
                                               Screen.PrimaryScreen.WorkingArea.Bottom - (ClientSize.Height + WINDOW_SPACING_MARGIN));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Set window title
        /// </summary>
        /// <param name="windowText">The string to set the window title</param>
        private void UpdateWindow(string windowText)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(UpdateWindow), new object[] { windowText });
                return;
            }
            ToolboxDebug.LogMsg("Changing window title to  \"" + windowText + "\"");
            Text = windowText;
        }

        /// <summary>
        /// Set the progress bar position to the
        /// percentage of the firmware downloaded
        /// </summary>
        /// <param name="percent">Percent of firmware downloaded</param>
        private void UpdateProgressBarPosition(int percent)
        {
            if ( bytesDownloadedProgressBar.InvokeRequired )
            {
                bytesDownloadedProgressBar.Invoke(new Action<int>(UpdateProgressBarPosition), new object[] { percent });
                return;
            }
            ToolboxDebug.LogMsg("Changing progress bar position to " + percent.ToString() + "%");
            // Must lie between the bar's Minimum and Maximum, or ProgressBar throws
            // ArgumentOutOfRangeException.
            bytesDownloadedProgressBar.Value = percent;
        }

        /// <summary>
        /// Set the status label in UI
        /// </summary>
        /// <param name="statusText">The string to set the status text to</param>
        private void UpdateStatus(string statusText)
        {
            if (status.InvokeRequired)
            {
                status.Invoke(new Action<string>(UpdateStatus), new object[] {statusText});
                return;
            }
            ToolboxDebug.LogMsg("Changing status to  \"" + statusText + "\"");
            status.Text = statusText;
        }

        /// <summary>
        /// Set the totalFiles label in UI
        /// </summary>
        /// <param name="fileText">The string to set the count text to</param>
        private void UpdateNumFiles(string fileText)
        {
            if (fileCount.InvokeRequired)
            {
                fileCount.Invoke(new Action<string>(UpdateNumFiles), new object[] { fileText });
                return;
            }
            ToolboxDebug.LogMsg("Changing file count string to  \"" + fileText + "\"");
            fileCount.Text = fileText;
        }

        /// <summary>
        /// Set the byte count label in UI
        /// </summary>
        /// <param name="byteString">The string to set the byte count label to</param>
        private void UpdateByteCount(string byteString)
        {
            if (byteCount.InvokeRequired)
            {
                byteCount.Invoke(new Action<string>(UpdateByteCount), new object[] { byteString });
                return;
            }

            ToolboxDebug.LogMsg("Changing byte count to  \"" + byteString + "\"");
            byteCount.Text = byteString;
        }

        /// <summary>
        /// Set the percent label in UI
        /// </summary>
        /// <param name="percentString">The string to set the percent label to</param>
        private void UpdatePercentLabel(string percentString)
        {
            if (PercentLabel.InvokeRequired)
            {
                PercentLabel.Invoke(new Action<string>(UpdatePercentLabel), new object[] { percentString });
                return;
            }

            ToolboxDebug.LogMsg("Changing percent label to  \"" + percentString + "\"");
            PercentLabel.Text = percentString;
        }

        /// <summary>
        /// Append a line to status log in UI
        /// </summary>
        /// <param name="logString">The string to append to the log</param>
        private void UpdateStatusLog(string logString)
        {
            if (StatusLogBox.InvokeRequired)
            {
                StatusLogBox.Invoke(new Action<string>(UpdateStatusLog), new object[] { logString });
                return;
            }

            ToolboxDebug.LogMsg("Appending \"" + logString + "\" to status log.");
            // Each entry ends with a line feed, so the log holds one entry per line.
            StatusLogBox.AppendText(logString + "\n");
        }

        /// <summary>
        /// Respond to window being closed
        /// </summary>
        /// <param name="sender">Object that raised the event (unused)</param>
        /// <param name="e">Event data</param>
        private void HandleFormClosedEvent(object sender, FormClosedEventArgs e)
        {
            ToolboxDebug.LogMsg("Closing window.");
            // Any close, including one from a click, asks the observer to close with no delay.
            OnCloseUI(new ApplicationCloseEventArgs(0));
        }

        /// <summary>
        /// Respond to click event on the window
        /// </summary>
        /// <param name="e">Event data</param>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            // close window from click in case of error or success
            if (closeOnClick)
            {
                ToolboxDebug.LogMsg("Detected a click, and window is set to close when clicked.");
                // Close raises FormClosed, which requests CloseUI with a delay of 0.
                Close();
            }

        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Control layout and texts come from the form's resource file. The window is borderless,
        /// always on top and kept off the taskbar.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FwUpdateUIForm));
        	this.bytesDownloadedProgressBar = new System.Windows.Forms.ProgressBar();
        	this.status = new System.Windows.Forms.Label();
        	this.fileCount = new System.Windows.Forms.Label();
        	this.byteCount = new System.Windows.Forms.Label();
        	this.PercentLabel = new System.Windows.Forms.Label();
        	this.StatusLogBox = new System.Windows.Forms.RichTextBox();
        	this.SuspendLayout();

            resources.ApplyResources(bytesDownloadedProgressBar,"bytesDownloadedProgressBar");
            this.bytesDownloadedProgressBar.Name = "bytesDownloadedProgressBar";

            resources.ApplyResources(status,"status");
        	this.status.Name = "status";

            resources.ApplyResources(fileCount,"fileCount");
        	this.fileCount.Name = "fileCount";

            resources.ApplyResources(byteCount,"byteCount");
        	this.byteCount.Name = "byteCount";

			resources.ApplyResources(PercentLabel,"PercentLabel");
            this.PercentLabel.Name = "PercentLabel";

            this.StatusLogBox.BorderStyle = System.Windows.Forms.BorderStyle.None;

            this.StatusLogBox.Cursor = System.Windows.Forms.Cursors.Default;

            resources.ApplyResources(StatusLogBox,"StatusLogBox");
            this.StatusLogBox.Name = "StatusLogBox";

            this.StatusLogBox.ReadOnly = true;

            // This form
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.StatusLogBox);
            this.Controls.Add(this.PercentLabel);
            this.Controls.Add(this.byteCount);
            this.Controls.Add(this.fileCount);
            this.Controls.Add(this.status);
            this.Controls.Add(this.bytesDownloadedProgressBar);

            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FwUpdateUIForm";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosed += new FormClosedEventHandler(HandleFormClosedEvent);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
