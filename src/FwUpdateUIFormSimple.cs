using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Permissions;

namespace FwUpdateUI
{
    /// <summary>
    /// Minimal view with a title and one line of text. The status, byte, file and time setters are
    /// ignored. While the window is open it registers a reason that blocks Windows shutdown.
    /// </summary>
    public class FwUpdateUIFormSimple : Form, IFwUpdateUI
    {
        private const int WINDOW_SPACING_MARGIN = 10;
        /// <summary>
        /// A measured text width of 360 or more widens the window to that width plus 20. Narrower
        /// text keeps the designer size.
        /// </summary>
        private const int TEXTBOX_MAX_WIDTH = 360;
        private const int WINDOW_RESIZE_PADDING = 20;
        /// <summary>
        /// Delay in ms handed to CloseUI after success, failure or a crash.
        /// </summary>
        private const int SHOW_RESULTS_INTERVAL = 3000;

        private int errorMessageSet = UIText.SIMPLE_MESSAGES;
        private enum WindowLocation { TOP, LEFT, RIGHT };
        private IContainer components;
        private Label TitleLabel;
        private Label TextLabel;

        public event EventHandler<ApplicationCloseEventArgs> CloseUI;

        public FwUpdateUIFormSimple()
        {
            InitializeComponent();

            // Stop shutdown
            NativeMethods.ShutdownBlockReasonCreate(this.Handle, UIText.ShutdownScreenString());

            CalculateLocation();
        }

        /// <summary>
        /// Position the window at the top right or bottom right corner of the
        /// screen depending taskbar configuration
        /// </summary>
        private void CalculateLocation()
        {
            // using string to create the max possible those to be displayed and resize to fit
            int width = TextRenderer.MeasureText(UIText.SimpleUITextString(100), this.TextLabel.Font).Width;

            if (Screen.PrimaryScreen.WorkingArea.Top != Screen.PrimaryScreen.Bounds.Top)
            {
                // deatched from top of screen, assume taskbar is at the top, draw in top right
                UpdateLocation(WindowLocation.TOP, width);
            }
            else if (Screen.PrimaryScreen.WorkingArea.Left != Screen.PrimaryScreen.Bounds.Left)
            {
                // deatched from left of screen, assume taskbar is at the left, draw in bottom left
                UpdateLocation(WindowLocation.LEFT, width);
            }
            else
            {
                // assume taskbar is on bottom of screen, draw in bottom right
                UpdateLocation(WindowLocation.RIGHT, width);
            }
        }

        /// <summary>
        /// Initialize all UI fields
        /// </summary>
        public void InitializeFields()
        {
            UpdateTitle(UIText.SimpleUITitleString());
        }

        /// <summary>
        /// Initialize all UI fields to default text after a reset
        /// (eg. before a new firmware download)
        /// </summary>
        public void InitializeResetFields()
        {
            UpdateTitle(UIText.SimpleUITitleString());
            UpdateWindow(UIText.SimpleUITitleString());
            // Clears the previous result or error text.
            UpdateText("");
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
            UpdateText(UIText.SimpleUITextString(percent));
        }

        /// <summary>
        /// Set success in UI
        /// </summary>
        /// <param name="time">Update time (currently not used)</param>
        public void SetSuccess(int time)
        {
            ToolboxDebug.LogMsg("Firmware update complete. Displaying final results and quitting.");

            SetPercent(100);
            // Replaces the 100% text at once; the window title keeps the 100% title.
            UpdateText(UIText.SimpleUISuccessString());

            OnCloseUI(new ApplicationCloseEventArgs(SHOW_RESULTS_INTERVAL));
        }

        public void SetSuccessPCIeReset()
        {
            ToolboxDebug.LogMsg("PCIe reset complete. Displaying success and quitting.");
            UpdateWindow(UIText.SimpleUISuccessString());
            UpdateText(UIText.SimpleUISuccessString());

            OnCloseUI(new ApplicationCloseEventArgs(SHOW_RESULTS_INTERVAL));
        }

        /// <summary>
        /// Set failure in UI
        /// </summary>
        /// <param name="state">Firmware state when error occured</param>
        /// <param name="errorCode">Error that occured</param>
        public void SetFailure(int state, int errorCode)
        {
            ToolboxDebug.LogMsg("Firmware update failed. Displaying error.");

            UpdateText(UIText.ErrorString(state, errorCode, errorMessageSet));

            // With a reboot pending the message stays open. Closing then comes from the
            // end-session handling in WndProc.
            if (!FwUpdateObserver.rebootRequired)
            {
                OnCloseUI(new ApplicationCloseEventArgs(SHOW_RESULTS_INTERVAL));
            }
        }

        /// <summary>
        /// Set current status in UI
        /// </summary>
        /// <param name="status">Status to set</param>
        public void SetStatus(int status)
        {
            // don't need for simple UI
        }

        /// <summary>
        /// Set Bytes Downloaded in UI
        /// </summary>
        /// <param name="currentBytes">Amount of firmware bytes downloaded</param>
        /// <param name="totalBytes">Total firmware bytes to download</param>
        public void SetBytes(int currentBytes, int totalBytes)
        {
            // don't need for simple UI
        }

        /// <summary>
        /// Set number of files in UI
        /// </summary>
        /// <param name="numFiles">number of files to download from this firmware update</param>
        public void SetNumFiles(int numFiles)
        {
            // don't need for simple UI
        }

        /// <summary>
        /// Set download time in UI
        /// </summary>
        /// <param name="bytes">number of bytes downloaded</param>
        /// <param name="time">time (in ms) to download firmware update</param>
        public void SetDownloadTime(int bytes, int time)
        {
            // don't need for simple UI
        }

        /// <summary>
        /// Close UI window using CallaRex error message
        /// </summary>
        /// <param name="state">Last state of CallaRex</param>
        /// <param name="errorCode">last error encountered</param>
        public void CallaRexCrash(int state, int errorCode)
        {
            ToolboxDebug.LogMsg("CallaRex crashed. Displaying error.");
            UpdateText(UIText.ErrorString(state, errorCode, errorMessageSet));

            OnCloseUI(new ApplicationCloseEventArgs(SHOW_RESULTS_INTERVAL));
        }

        /// <summary>
        /// Display FDT crash string in UI
        /// </summary>
        public void FdtCrash()
        {
            ToolboxDebug.LogMsg("FDT crashed. Displaying error.");
            UpdateText(UIText.FdtCrashString());

            OnCloseUI(new ApplicationCloseEventArgs(SHOW_RESULTS_INTERVAL));
        }

        public void OnCloseUI(ApplicationCloseEventArgs e)
        {
            // Needs a subscriber; the observer attaches one right after creating the form.
            CloseUI(this, e);
        }

        /// <summary>
        /// Attempt to move the window to different locations on the screen depending on
        /// the taskbar settings. Must use this.Invoke if the current thread is different
        /// than the one the form was created in.
        /// </summary>
        /// <param name="loc">Desired location for the window</param>
        /// <param name="width">Width of the text we will display for resizing</param>
        private void UpdateLocation(WindowLocation loc, int width)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<WindowLocation, int>(UpdateLocation), new object[] { loc, width });
                return;
            }

            if (width >= TEXTBOX_MAX_WIDTH)
            {
                ToolboxDebug.LogMsg("Resizing window to a width of " + (width + WINDOW_RESIZE_PADDING).ToString());
                // Example: a measured width of 400 gives a window width of 420. This runs before
                // positioning, so the location uses the new width.
                Size = new Size(width + WINDOW_RESIZE_PADDING, Size.Height);
            }

            switch (loc)
            {
                case WindowLocation.TOP:
                    ToolboxDebug.LogMsg("Detected taskbar at top of screen. Positioning window at top-right of screen.");
                    // Positions use ClientSize. With no border it equals the window size,
                    // including a widened one.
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
        /// Set the text label in UI
        /// </summary>    
        /// <param name="textString">The string to set the text label to</param>
        public void UpdateText(string textString)
        {
            // Called from worker threads; Invoke reruns the call on the thread that owns the
            // label.
            if (TextLabel.InvokeRequired)
            {
                TextLabel.Invoke(new Action<string>(UpdateText), new object[] { textString });
                return;
            }
            ToolboxDebug.LogMsg("Changing text to  \"" + textString + "\"");

            TextLabel.Text = textString;
        }

        public void UpdateTitle(string titleString)
        {
            if (TitleLabel.InvokeRequired)
            {
                TitleLabel.Invoke(new Action<string>(UpdateTitle), new object[] { titleString });
                return;
            }
            ToolboxDebug.LogMsg("Changing title to  \"" + titleString + "\"");

            TitleLabel.Text = titleString;
        }

        /// <summary>
        /// Respond to window being closed - only valid if CloseReason is by the user
        /// </summary>
        /// <param name="sender">Object that raised the event (unused)</param>
        /// <param name="e">Event data</param>
        private void HandleFormClosingEvent(object sender, FormClosingEventArgs e)
        {
            // Closes reported as UserClosing are cancelled. Every other close goes ahead and
            // removes the shutdown block.
            e.Cancel = e.CloseReason == CloseReason.UserClosing;
            
            // Remove shutdown block if the form isn't closed by user (i.e. programatically)
            if (!e.Cancel)
            {
                NativeMethods.ShutdownBlockReasonDestroy(this.Handle);
            }
        }

        /// <summary>
        /// Process windows messages
        /// </summary>
        /// <param name="aMessage"><see cref="Message"/> to process.</param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message aMessage)
        {
            // handle shutting down or restarting the machine
            // close while reboot required
           if ((aMessage.Msg == 0x11) // WM_QUERYENDSESSION
                || (aMessage.Msg == 0x16)) // WM_ENDSESSION
            {
                // A pending reboot lets the session end and closes the UI at once, with no delay.
                if (FwUpdateObserver.rebootRequired)
                {
                    aMessage.Result = (IntPtr)1;
                    OnCloseUI(new ApplicationCloseEventArgs(0));
                }
                // Both messages return without reaching base.WndProc, so Windows Forms does not
                // handle them. For WM_QUERYENDSESSION, Windows reads the Result left in the
                // message as whether the session may end: 0, which blocks it, unless a reboot is
                // pending.
                return;
            }

            base.WndProc(ref aMessage);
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
        /// StartPosition Manual keeps the Location set by CalculateLocation. The client size is
        /// 378×71, and the AutoSize labels grow with their text.
        /// </summary>
        private void InitializeComponent()
        {
            this.TitleLabel = new System.Windows.Forms.Label();
            this.TextLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TitleLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.TitleLabel.Location = new System.Drawing.Point(12, 9);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(52, 21);
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "label1";
            // 
            // TextLabel
            // 
            this.TextLabel.AutoSize = true;
            this.TextLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextLabel.Location = new System.Drawing.Point(13, 44);
            this.TextLabel.Name = "TextLabel";
            this.TextLabel.Size = new System.Drawing.Size(38, 15);
            this.TextLabel.TabIndex = 0;
            this.TextLabel.Text = "label2";
            // 
            // FwUpdateUIFormSimple
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(378, 71);
            this.Controls.Add(this.TextLabel);
            this.Controls.Add(this.TitleLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FwUpdateUIFormSimple";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "FwUpdateUIFormSimple";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HandleFormClosingEvent);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
