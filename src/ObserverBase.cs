using System;
using System.Linq;

using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;

namespace FwUpdateUI
{
    /// <summary>
    /// Shared base of the observers. RegistryReader runs first, so the FwDownload key is open
    /// before subclass code runs. Handlers use UserInterface as their lock, so it must be assigned
    /// before any timer or watcher can fire.
    /// </summary>
    abstract class ObserverBase : RegistryReader
    {

        /// <summary>
        /// Indicates if the process FDT was started as is using FDT2 DLL or EXE.
        /// </summary>
        protected int Fdt2DllInUse;

        /// <summary>
        /// Constants that hold the names of the processes that should be running
        /// while a firmware download is in progress.
        /// </summary>
        protected const string FIRMWARE_TOOL_PROCESS_NAME = "fdt";
        protected const string FIRMWARE_TOOL_2_PROCESS_NAME = "fdt2";
        protected const string CALLAREX_PROCESS_NAME = "CallaRex";
        /// <summary>
        /// processCheck treats the service as gone only when neither of the two names is running.
        /// </summary>
        protected const string CALLAREXU_PROCESS_NAME = "CallaRexU";
        /// <summary>
        /// Compared as a Version, so 6.1 or 10.0 pass and 5.1 fails.
        /// </summary>
        protected const string MINIMUM_SUPPORTED_VERSION_NUMBER = "6.0";

        protected RegistryWatcher stateWatcher;
        protected RegistryWatcher bytesCountWatcher;
        protected RegistryWatcher totalBytesWatcher;
        protected RegistryWatcher filesWatcher;
        protected RegistryWatcher completionWatcher;
        protected RegistryWatcher downloadTimeWatcher;

        protected System.Timers.Timer processCheckTimer;
        protected System.Timers.Timer completionCheckTimer;
        protected System.Timers.Timer applicationCloseTimer;

        /// <summary>
        /// 5000 ms. It is also the fallback close delay in HandleUICloseEventTimed.
        /// </summary>
        protected const int PROCESS_CHECK_INTERVAL = 1000 * 5;
        protected const int COMPLETION_CHECK_INTERVAL = 1000 * 3;
        protected const int SHOW_RESULTS_INTERVAL = 1000 * 3;
        /// <summary>
        /// An Error value of 13 is treated as unrecoverable. MsgDisplayObserver fails at once on
        /// it.
        /// </summary>
        protected const int UNRECOVERABLE_ERROR_CODE = 13;
        /// <summary>
        /// Passed with UNRECOVERABLE_ERROR_CODE. The State value 12 fails the update at once.
        /// </summary>
        protected const int UNRECOVERABLE_ERROR_STATE = 12;

        /// <summary>
        /// Sets whether to reset the firmware update process. This should only be set to
        /// false if there is already been some form of termination in signal by the UI.
        /// </summary>
        protected bool resetFwDownload = true;

        /// <summary>
        /// Event handler that will be fired to signal all watcher threads to exit. When signaled
        /// the <c>Exit()</c> method will set this event preparing all threads to die.
        /// </summary>
        protected IntPtr ExitEvent = NativeMethods.CreateEvent(IntPtr.Zero, true, false, null);

        public delegate void RegistryChangeEventHandler(object sender);

        protected IFwUpdateUI UserInterface;

        protected ObserverBase() : base()
        {
        }


        /// <summary>
        /// Launches a registry watcher on the value specified as a parameter, sets an event handler to
        /// be invoked on the event and returns it to the caller so it can be started. The watcher thread
        /// is not started until client requests it.
        /// </summary>
        /// <param name="regValue">Name of the value to be monitored.</param>
        /// <param name="handler">Event handler to be invoked when a change event has been detected.</param>
        /// <returns></returns>
        public RegistryWatcher makeWatcherForRegValue(string regValue, RegistryChangeEventHandler handler)
        {
            ToolboxDebug.LogMsg("Creating a registry watcher for registry value " + absoluteRegPath + regValue);
            // All watchers share one key handle and the manual-reset ExitEvent, so a single
            // SetEvent in Exit wakes every watcher thread.
            return new RegistryWatcher(FwDownloadRegKey, regValue, handler, ExitEvent);
        }
        
        
        /// <summary>
        /// Performs a check for HKLM/SOFTWARE/JalleTro Inc./FwDownload and checks the presence
        /// of the expected values under that key.
        /// </summary>
        /// <returns>True if checks have passed successfully, false if program should quit.</returns>
        protected abstract bool CheckRegistryKey();

        /// <summary>
        /// Performs a check whether the operating system version is supported. On Windows XP and older
        /// the UI will close immediately. No UI will be shown in such case.
        /// </summary>
        /// <returns>True if OS version is supported, false if the UI is running on unsupported OS.</returns>
        protected bool CheckSupportedOS()
        {
            return (Environment.OSVersion.Version >= new Version(MINIMUM_SUPPORTED_VERSION_NUMBER));
        }

        /// <summary>
        /// Sets all text fields to their starting value.
        /// </summary>
        protected abstract void InitializeUIFields();

        /// <summary>
        /// Releases the timers before quitting the application.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ToolboxDebug.LogMsg("Releasing resources.");
                processCheckTimer.Dispose();
            }
        }


        /// <summary>
        /// Spawns watcher threads, starts the watcher and other timers.
        /// </summary>
        protected abstract void Start();

        protected abstract void CloseApplication(object sender, ElapsedEventArgs e);

        /// <summary>
        /// Starts from completion flag being various values other than 1 (finished with FDT2)
        /// Based on the value and error registry results, the correct success or error
        /// message is displayed.
        /// </summary>
        protected abstract void DisplayFinalResults();

        protected void Exit()
        {
            ToolboxDebug.LogMsg("Quitting the application.");

            StateManager.Instance.Stop();
            // Manual-reset, so the event stays signaled for watcher threads that are not waiting
            // yet.
            NativeMethods.SetEvent(ExitEvent);

            // Must come before closing the key, because watcher threads keep querying and
            // listening on it until they see ExitEvent.
            Join();

            FwDownloadRegKey.Close();
            // Closed only after Join, because the watcher threads wait on this handle.
            NativeMethods.CloseHandle(ExitEvent);

            ToolboxDebug.LogMsg("Exiting environment.");

            // Never returns. Any cleanup must happen before Exit is called.
            Environment.Exit(0);
        }

        protected void HandlePercentChangedEvent(Object sender, PercentChangedEventArgs e)
        {
            lock (UserInterface)
            {
                ToolboxDebug.LogMsg("Percent changed to " + e.percent.ToString());
                UserInterface.SetPercent(e.percent);
            }
        }

        /// <summary>
        /// Event handler for changes of the State value, invoked by the <c>stateWatcher</c> RegistryWatcher thread.
        /// Retrieves the value of the updated state state, advances the state bar, and updates the UI.
        /// </summary>
        /// <param name="sender"></param>
        protected void HandleStateChangeEvent(Object sender)
        {
            lock (UserInterface)
            {
                ToolboxDebug.LogMsg("Handling State Change Event");
                int regState = GetFwUpdateRegValue(REG_VALUE_STATE);

                // Once a close is scheduled, state changes are ignored. MsgDisplayObserver decides
                // in CloseApplication whether a new update has started.
                if (applicationCloseTimer.Enabled)
                {
                    ToolboxDebug.LogMsg("Received state change while preparing to close, assuming new FW update has started. State: " + regState.ToString());
                    return;
                }

                if (regState == UNRECOVERABLE_ERROR_STATE)
                {
                    // StateManager is stopped before the failure, as on the other failure paths.
                    StateManager.Instance.Stop();
                    UserInterface.SetFailure(regState, UNRECOVERABLE_ERROR_CODE);
                    // Returns before AdvanceState, so StateManager never receives 12 as a state.
                    return;
                }

                // The UI and the log show StateManager's state, which can differ from the raw
                // regState.
                StateManager.Instance.AdvanceState(regState);
                ToolboxDebug.LogNewState(UIText.StatusString(StateManager.Instance.GetState()));

                UserInterface.SetStatus(StateManager.Instance.GetState());
            
            }
        }

        /// <summary>
        /// Event handler for changes of the TotalBytes value, invoked by the <c>totalBytesWatcher</c> RegistryWatcher thread.
        /// Updates the number of total bytes in the download.
        /// </summary>
        /// <param name="sender"></param>
        protected void HandleTotalBytesChangeEvent(Object sender)
        {
            lock (UserInterface)
            {
                int bytes = GetFwUpdateRegValue(REG_VALUE_TOTAL_BYTES);

                ToolboxDebug.LogMsg("Detected change of download size. New count: " + bytes.ToString() + " bytes");
                // The total set here is the magnitude that downloaded bytes advance against.
                StateManager.Instance.ModifyStateMagnitude((int)StateManager.EnumeratedStates.FIRMWARE_DOWNLOAD_STATE, bytes);
                UserInterface.SetBytes(GetFwUpdateRegValue(REG_VALUE_BYTES_DOWNLOADED), bytes);
            }
        }


        /// <summary>
        /// Event handler for changes of the BytesDownloaded value, invoked by the <c>bytesCountWatcher</c> RegistryWatcher thread.
        /// Updates the state progress bar based on the number of bytes in the download that have been downloaded.
        /// </summary>
        /// <param name="sender"></param>
        protected void HandleCurrentBytesChangeEvent(Object sender)
        {
            lock (UserInterface)
            {
                int currentBytes = GetFwUpdateRegValue(REG_VALUE_BYTES_DOWNLOADED);
                int totalBytes = GetFwUpdateRegValue(REG_VALUE_TOTAL_BYTES);

                ToolboxDebug.LogMsg("Detected change of byte count. New count: " + currentBytes.ToString() + " of " +
                    totalBytes.ToString() + " bytes");
                // Passes the cumulative BytesDownloaded value, not a delta since the last event.
                StateManager.Instance.AdvanceStateProgress((int)StateManager.EnumeratedStates.FIRMWARE_DOWNLOAD_STATE, currentBytes);

                UserInterface.SetBytes(currentBytes, totalBytes);
            }
        }

        /// <summary>
        /// Event handler for changes of the FileCount value, invoked by the <c>filesWatcher</c> RegistryWatcher thread.
        /// Updates the UI to show the current number of files being updated.
        /// </summary>
        /// <param name="sender"></param>
        protected void HandleFilesChangeEvent(Object sender)
        {
            lock (UserInterface)
            {
                int numFiles = GetFwUpdateRegValue(REG_VALUE_FILE_COUNT);

                ToolboxDebug.LogMsg("Detected change of file count. New count: " + numFiles.ToString() + " files");
                UserInterface.SetNumFiles(numFiles);
            }
        }

        /// <summary>
        /// Event handler for changes of the UpdateInProgress value, invoked by the <c>completionWatcher</c> RegistryWatcher thread.
        /// Checks if the download is complete and calls the appropriate termination function.
        /// </summary>
        /// <param name="sender"></param>
        protected void HandleCompletionEvent(Object sender)
        {
            // Not taken under the UI lock. DisplayFinalResults takes the lock itself.
            int regCompl = GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS);
            ToolboxDebug.LogMsg("Detected change of completion flag. New value: " + regCompl.ToString());

            // Only 0 counts as finished. Other changes of UpdateInProgress are ignored here.
            if (regCompl == 0)
            {
                DisplayFinalResults();
            }
        }

        /// <summary>
        /// Event handler for changes of the DownloadTime value, invoked by the <c>downloadTimeWatcher</c> RegistryWatcher thread.
        /// Updates the UI to show the update time of the firmware.
        /// </summary>
        /// <param name="sender"></param>
        protected void HandleDownloadTimeChangeEvent(Object sender)
        {
            lock (UserInterface)
            {
                int timeToDownload = GetFwUpdateRegValue(REG_VALUE_DOWNLOAD_TIME);
                // Integer division drops the remainder, so 61500 is logged as 61.
                ToolboxDebug.LogMsg("Detected change of download time. New time: " + (timeToDownload / 1000).ToString());

                // TotalBytes is read again here and paired with the download time.
                UserInterface.SetDownloadTime(GetFwUpdateRegValue(REG_VALUE_TOTAL_BYTES), timeToDownload);
            }
        }

        /// <summary>
        /// Event handler for the <c>CloseUI</c> of the user interface. Immediately terminates the process, or
        /// sets a timer for a set interval before doing so.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void HandleUICloseEvent(Object sender, ApplicationCloseEventArgs e)
        {
            // A positive interval delays the close so the result stays readable. Zero or a
            // negative value ends the process at once.
            if (e.interval > 0)
            {
                // The timer is armed even when another thread holds the lock, which is then
                // released only if it was taken here.
                bool lockTaken = Monitor.TryEnter(UserInterface);
                applicationCloseTimer.Interval = e.interval;
                applicationCloseTimer.Start();
                if (lockTaken)
                {
                    Monitor.Exit(UserInterface);
                }
            }
            else
            {
                Exit();
            }
        }


        /// <summary>
        /// Used by MsgDisplayObserver. It ignores e.interval and takes the delay from DisplayTime.
        /// </summary>
        protected void HandleUICloseEventTimed(Object sender, ApplicationCloseEventArgs e)
        {
            int interval;
            try
            {
                interval = GetFwUpdateRegValue(REG_VALUE_DISPLAY_TIME);
            }
            catch (Exception)
            {
                interval = PROCESS_CHECK_INTERVAL;
            }

            // A missing DisplayTime reads as 0 and ends up here too. For example, DisplayTime
            // 10000 keeps the result for 10 s, while 0 gives 5 s.
            if (interval <= 0)
            {
                interval = PROCESS_CHECK_INTERVAL;
            }

            // As in HandleUICloseEvent, the lock is released only if it was taken here.
            bool lockTaken = Monitor.TryEnter(UserInterface);
            // Setting Interval on a running System.Timers.Timer restarts its countdown, so a
            // second close request pushes the close out again.
            applicationCloseTimer.Interval = interval;
            applicationCloseTimer.Start();
            if (lockTaken)
            {
                Monitor.Exit(UserInterface);
            }
        }

        /// <summary>
        /// This function is invoked when <c>processCheckTimer</c> elapses. It checks for a
        /// <c>CallaRex</c> process, which should be running on a firmware update.  If the process
        /// is not running, it calls the appropriate termination function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void processCheck(Object sender, ElapsedEventArgs e)
        {
            ToolboxDebug.LogMsg("Performing check for CallaRex process");

            // Check if the CallaRex is running
            Process[] callaRexProcesses = Process.GetProcessesByName(CALLAREX_PROCESS_NAME);
            Process[] callaRexUProcesses = Process.GetProcessesByName(CALLAREXU_PROCESS_NAME);

            // The service is checked before the tool, so its absence is reported even when the DLL
            // setting skips the tool check.
            if (callaRexProcesses.Length == 0 && callaRexUProcesses.Length == 0)
            {
                lock (UserInterface)
                {
                    ToolboxDebug.LogMsg("CallaRex is not running. Shutting down.");
                    // Cleared so that MsgDisplayObserver's CloseApplication exits instead of
                    // following a new update.
                    resetFwDownload = false;
                    UserInterface.CallaRexCrash(StateManager.Instance.GetState(),
                        GetFwUpdateRegValue(REG_VALUE_ERROR));
                }
                return;
            }

            ToolboxDebug.LogMsg("Found CallaRex process");

            // Only the value 1 skips the tool check. A missing UseFdt2Dll reads as 0 and keeps the
            // check.
            if (Fdt2DllInUse == 1)
            {
                // If FDT2 is using DLL to perform the task,
                // don't check for FDT2 or FDT process.
                return;
            }

            ToolboxDebug.LogMsg("Performing check for FDT process");

            // Check if the tool is running 
            Process[] fdtProcesses = Process.GetProcessesByName(FIRMWARE_TOOL_PROCESS_NAME);
            Process[] fdt2Processes = Process.GetProcessesByName(FIRMWARE_TOOL_2_PROCESS_NAME);
            if (fdtProcesses.Length != 0)
            {
                ToolboxDebug.LogMsg("Found FDT process");
            }

            if (fdt2Processes.Length != 0)
            {
                ToolboxDebug.LogMsg("Found FDT2 process");
            }

            // Either tool process running is enough to keep the update going.
            if (fdtProcesses.Length == 0 && fdt2Processes.Length == 0)
            {
                // FDT process stopped and didnt set UpdateInProgress to false
                lock (UserInterface)
                {
                    ToolboxDebug.LogMsg("Neither FDT nor FDT2 is running. Shutting down.");

                    resetFwDownload = false;
                    UserInterface.FdtCrash();
                }
                return;
            }
        }
        
        /// <summary>
        /// This function is invoked when <c>completionCheckTimer</c> elapses. In some cases the completion
        /// flag is not set appropriately such that the <c>completionWatcher</c> event handler is not
        /// fired. In that case, the final results are displayed by this function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void completionCheck(Object sender, ElapsedEventArgs e)
        {
            ToolboxDebug.LogMsg("Checking UpdateInProgress registry key");

            if (GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS) == 0)
            {
                ToolboxDebug.LogMsg("Completion flag is 0. Displaying results and quitting.");
                DisplayFinalResults();
            }
        }

        /// <summary>
        /// Waits for threads to join before quitting the process.
        /// </summary>
        protected abstract void Join();
    }
}
