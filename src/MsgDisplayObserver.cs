using System;
using System.Timers;

using System.Security.Permissions;

namespace FwUpdateUI
{
    /// <summary>
    /// This class is used to observe FDT when it not performing any task, only
    /// to display an error message. In such a case, FDT will call
    /// <c>SendMessage()</c> without starting the FW update.
    /// </summary>
    sealed class MsgDisplayObserver : ObserverBase
    {
        private const int TOOL_SHUTDOWN_STATE = 11;
        private const int ERROR_MESSAGE_MODE = 14;


        /// <summary>
        /// Performs object construction, creates the UI and the timers.
        /// </summary>
        public MsgDisplayObserver()
        {
            // Check if we are running on supported OS version
            if (!CheckSupportedOS())
            {
                ToolboxDebug.LogMsg("Operating system not supported. Exiting.");
                // Exit code 1 marks a failed start. A missing FwDownload key ends the process in
                // RegistryReader with 0 instead.
                Environment.Exit(1);
            }

            // Check if all expected registry values are present and readable
            if (!CheckRegistryKey())
            {
                ToolboxDebug.LogMsg("Missing Registry key or value. Exiting.");
                Environment.Exit(1);
            }

            // This may happen only while FDT in threaded mode. FDT will set
            // <c>error</c> without setting <c>UpdateInProgress</c> and
            // <c>UIMode</c>.
            if (GetFwUpdateRegValue(REG_VALUE_ERROR) == 0)
            {
                ToolboxDebug.LogMsg("Application set to Message Mode but no error or message to display");
                Environment.Exit(1);
            }

            // Create a form of the respective firmware update UI.
            UserInterface = new FwUpdateUIFormSimple();
            // The timed handler ignores the interval the UI asks for and uses the DisplayTime
            // registry value instead.
            UserInterface.CloseUI += HandleUICloseEventTimed;


            // FDT was not able to set<c>UpdateInProgress</c> when this class
            // is active. Because of that, we have no dependency on completion flag.
            applicationCloseTimer = new Timer(SHOW_RESULTS_INTERVAL);
            // One-shot, so CloseApplication runs once each time the timer is started.
            applicationCloseTimer.AutoReset = false;
            applicationCloseTimer.Elapsed += new ElapsedEventHandler(CloseApplication);

            // Get the FDT2 DLL registry setting
            Fdt2DllInUse = GetFwUpdateRegValue(REG_VALUE_USE_FDT2_DLL);

            // Timers that perform process checking
            processCheckTimer = new Timer(PROCESS_CHECK_INTERVAL);
            // Created but not started here. Only ResetForNewFWDownload starts it, because Start
            // does nothing in this class.
            processCheckTimer.Elapsed += new ElapsedEventHandler(processCheck);

            // Start showing the UI.
            UserInterface.MakeVisible();

            // Show the initial state of the UI just in case there was a failure before
            // or while the UI was started.
            InitializeUIFields();

            // Normally, when a new instance of FDT could not start due to error,
            // it sets <c>Error</c> and <c>UpdateInProgress</c>. However, in some
            // cases (e.g. when waiting for Windows Genuine Advantage for more than
            // 5 minutes) it may only set <c>error</c> value and UI could have started
            // too late.
            if (GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS) == 0)
            {
                // This class starts no watcher, so nothing else would trigger the result once
                // UpdateInProgress is already 0.
                DisplayFinalResults();
            }
        }

        /// <summary>
        /// Check HKLM/SOFTWARE/JalleTro Inc./FwDownload registry for presence of
        /// registry keys.
        /// </summary>
        /// <returns></returns>
        protected override bool CheckRegistryKey()
        {
            // Every value the shared handlers read must exist. UseFdt2Dll and DisplayTime are left
            // out because GetFwUpdateRegValue reads a missing value as 0.
            if ((FwDownloadRegKey.GetValue(REG_VALUE_BYTES_DOWNLOADED) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_DOWNLOAD_TIME) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_ERROR) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_FILE_COUNT) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_STATE) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_TOTAL_BYTES) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_UPDATE_TIME) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_UPDATE_IN_PROGRESS) != null) &&
                (FwDownloadRegKey.GetValue(REG_VALUE_UI_TYPE) != null))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets UI form fields to their default values.
        /// </summary>
        protected override void InitializeUIFields()
        {
            lock (UserInterface)
            {
                ToolboxDebug.LogMsg("Setting form components to initial values.");
                UserInterface.InitializeFields();
            }

            // For some errors, ther is no need to keep UI opened because there will be
            // no progress.

            if (GetFwUpdateRegValue(REG_VALUE_ERROR) == UNRECOVERABLE_ERROR_CODE)
            {
                // StateManager is stopped before the failure text is set, the same order as in
                // DisplayFinalResults.
                StateManager.Instance.Stop();
                // This runs from both the constructor and ResetForNewFWDownload, so a new run with
                // Error 13 also fails at once.
                UserInterface.SetFailure(UNRECOVERABLE_ERROR_STATE, UNRECOVERABLE_ERROR_CODE);
            }
        }


        /// <summary>
        /// Starts no watcher or timer. MsgDisplayObserver only waits for the UI
        /// to be closed.
        /// </summary>
        protected override void Start()
        {
            ToolboxDebug.LogMsg("Starting watchers and timers.");
        }

        /// <summary>
        /// Unlike in other observers, check for new FDT instance will happen
        /// in <c>CloseApplication()</c>. MsgDisplayObserver will not start any
        /// timer or watcher once it is created.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void CloseApplication(object sender, ElapsedEventArgs e)
        {
            // A new update is followed only when UpdateInProgress is back to 1 and no failed
            // process check has cleared resetFwDownload. Otherwise the process ends.
            if (GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS) == 1
                && resetFwDownload)
            {
                ToolboxDebug.LogMsg("Detected another FW update.");
                ResetForNewFWDownload();
            }
            else
            {
                // Dispose has to come first, because Exit ends the process through
                // Environment.Exit and never returns.
                Dispose();
                Exit();
            }
        }

        /// <summary>
        /// Performs actions for displaying success or error.
        /// </summary>
        protected override void DisplayFinalResults()
        {
            // The timer may never have been started. Stopping an idle System.Timers.Timer has no
            // effect.
            processCheckTimer.Stop();
            StateManager.Instance.Stop();
            lock (UserInterface)
            {
                if (GetFwUpdateRegValue(REG_VALUE_ERROR) == 0)
                {
                    ToolboxDebug.LogMsg("Firmware update complete. Displaying final results and quitting.");
                    UserInterface.SetSuccess(GetFwUpdateRegValue(REG_VALUE_UPDATE_TIME));
                }
                else
                {
                    ToolboxDebug.LogMsg("Firmware update failed. Displaying error.");
                    // Reports the state StateManager had reached, not the raw State registry
                    // value.
                    UserInterface.SetFailure(StateManager.Instance.GetState(),
                        GetFwUpdateRegValue(REG_VALUE_ERROR));
                }
            }
        }


        private void ResetForNewFWDownload()
        {
            ToolboxDebug.LogMsg("Resetting states for new FW update.");

            lock (UserInterface)
            {
                // Stopped under the UI lock, the same lock the close handler holds while starting
                // this timer.
                applicationCloseTimer.Stop();
            }

            // Reset comes before InitializeUIFields, which may stop StateManager again when Error
            // is 13.
            StateManager.Instance.Reset();

            InitializeUIFields();

            // Process checks resume for the new run. DisplayFinalResults stopped them for the
            // previous one.
            processCheckTimer.Start();
        }

        /// <summary>
        /// This class starts no watcher thread, so there is nothing to wait for on exit.
        /// </summary>
        protected override void Join()
        {
        }
    }
}
