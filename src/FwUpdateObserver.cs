using System;
namespace FwUpdateUI
{
    /// <summary>
    /// Watches the firmware update registry values to
    /// handle updating the IFwUpdateUI based on state
    /// changes
    /// </summary>
    internal sealed class FwUpdateObserver : ObserverBase
    {
        /// <summary>
        /// Error value the service writes when the update needs a reboot. It is handled apart from
        /// other errors and passed to SetFailure as the error code.
        /// </summary>
        private const int ERROR_REBOOT_REQUIRED = 12;

        /// <summary>
        /// Static so the forms can read it. It is set once in the constructor, before the UI is
        /// shown, and never cleared here.
        /// </summary>
        static internal bool rebootRequired;
        /// <summary>
        /// Constructor
        /// </summary>
        public FwUpdateObserver()
        {
            // check if operating system is supported
            if (!CheckSupportedOS())
            {
                ToolboxDebug.LogMsg("Operating system not supported. Exiting.");
                // The process ends here with exit code 1, before any UI or watcher exists.
                Environment.Exit(1);
            }

            // check if registry key exists and is valid
            if (!CheckRegistryKey())
            {
                ToolboxDebug.LogMsg("Missing Registry key or value. Exiting.");
                Environment.Exit(1);
            }

            // Values 1 and 3 both pick the simple form and 2 picks the detailed one. Any other
            // value closes the registry key and ends the process with exit code 0.
            switch (GetFwUpdateRegValue(REG_VALUE_UI_TYPE))
            {
                case 1:
                    ToolboxDebug.LogMsg("Registry set to use simple windows forms UI");
                    UserInterface = new FwUpdateUIFormSimple();
                    break;

                case 2:
                    ToolboxDebug.LogMsg("Registry set to use advanced UI");
                    UserInterface = new FwUpdateUIForm();
                    break;

                case 3:
                    ToolboxDebug.LogMsg("Registry set to use simple windows forms UI");
                    UserInterface = new FwUpdateUIFormSimple();
                    break;

                default:
                    ToolboxDebug.LogMsg("Registry set to not use a UI. Quitting.");
                    FwDownloadRegKey.Close();
                    Environment.Exit(0);
                    break;
            }

            // check if reboot required
            if (GetFwUpdateRegValue(REG_VALUE_ERROR) == ERROR_REBOOT_REQUIRED)
            {
                rebootRequired = true;
            }

            // register event handler with ui
            UserInterface.CloseUI += HandleUICloseEvent;

            // make watchers for each value in registry
            stateWatcher = makeWatcherForRegValue(REG_VALUE_STATE, HandleStateChangeEvent);
            bytesCountWatcher = makeWatcherForRegValue(REG_VALUE_BYTES_DOWNLOADED, HandleCurrentBytesChangeEvent);
            totalBytesWatcher = makeWatcherForRegValue(REG_VALUE_TOTAL_BYTES, HandleTotalBytesChangeEvent);
            filesWatcher = makeWatcherForRegValue(REG_VALUE_FILE_COUNT, HandleFilesChangeEvent);
            completionWatcher = makeWatcherForRegValue(REG_VALUE_UPDATE_IN_PROGRESS, HandleCompletionEvent);
            downloadTimeWatcher = makeWatcherForRegValue(REG_VALUE_DOWNLOAD_TIME, HandleDownloadTimeChangeEvent);

            // setup timer for closing application windows
            applicationCloseTimer = new System.Timers.Timer(SHOW_RESULTS_INTERVAL);
            // Fires once, 3000 ms after it is started. Elapsed runs on a thread-pool thread, so
            // CloseApplication runs off the UI thread.
            applicationCloseTimer.AutoReset = false;
            applicationCloseTimer.Elapsed += CloseApplication;

            // check whether the FDT2 DLL is used for firmware update
            Fdt2DllInUse = GetFwUpdateRegValue(REG_VALUE_USE_FDT2_DLL);

            // initialize timers
            processCheckTimer = new System.Timers.Timer(PROCESS_CHECK_INTERVAL);
            // Repeats every 5000 ms until stopped, because AutoReset defaults to true. The
            // completion check below repeats every 3000 ms.
            processCheckTimer.Elapsed += processCheck;

            completionCheckTimer = new System.Timers.Timer(COMPLETION_CHECK_INTERVAL);
            completionCheckTimer.Elapsed += completionCheck;

            // make user interface visible
            UserInterface.MakeVisible();

            // subscribe to updates to percent complete for the ui
            StateManager.Instance.PercentChanged += HandlePercentChangedEvent;

            // set initial field values in UI from registry
            InitializeUIFields();

            // display results if process completed (i.e. UpdateInProgress = false)
            if (GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS) == 0)
            {
                // The update had already finished at launch, so show the result without starting
                // watchers or timers.
                DisplayFinalResults();
                return;
            }

            // special case when reboot is required then display final results
            if (rebootRequired)
            {
                // Start runs first, so the registry watchers stay active, but DisplayFinalResults
                // then stops both check timers again.
                Start();
                DisplayFinalResults();
                return;
            }

            // start watchers and timers
            Start();

        }

        /// <summary>
        /// Check if registry key exists and that all its
        /// values are present
        /// </summary>
        protected override bool CheckRegistryKey()
        {
            // All nine values must exist. A single missing one makes the constructor exit with
            // code 1.
            if (FwDownloadRegKey.GetValue(REG_VALUE_BYTES_DOWNLOADED) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_DOWNLOAD_TIME) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_ERROR) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_FILE_COUNT) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_STATE) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_TOTAL_BYTES) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_UPDATE_TIME) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_UPDATE_IN_PROGRESS) != null &&
                FwDownloadRegKey.GetValue(REG_VALUE_UI_TYPE) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the UI under the same lock that DisplayFinalResults and ResetForNewFWDownload
        /// take, then advances StateManager to the registry state outside it. The status shown is
        /// StateManager's state from before that advance.
        /// </summary>
        protected override void InitializeUIFields()
        {
            // set UI values from registry, set skip initial to false
            // for the state manager to make ensure everything syncs
            // up correctly

            lock (UserInterface)
            {
                ToolboxDebug.LogMsg("Setting form components to initial values.");

                UserInterface.SetStatus(StateManager.Instance.GetState());
                UserInterface.SetBytes(GetFwUpdateRegValue(REG_VALUE_BYTES_DOWNLOADED),
                GetFwUpdateRegValue(REG_VALUE_TOTAL_BYTES));
                UserInterface.SetNumFiles(GetFwUpdateRegValue(REG_VALUE_FILE_COUNT));
                // In the detailed form this writes the same label as SetBytes, so the
                // download-time text replaces the byte text.
                UserInterface.SetDownloadTime(GetFwUpdateRegValue(REG_VALUE_BYTES_DOWNLOADED),
                GetFwUpdateRegValue(REG_VALUE_DOWNLOAD_TIME));

                UserInterface.InitializeFields();
            }

            // Advance StateManager
            StateManager.Instance.AdvanceState(GetFwUpdateRegValue(REG_VALUE_STATE));

        }

        protected override void Start()
        {
            ToolboxDebug.LogMsg("Starting watchers and timers.");

            // start all the watchers
            stateWatcher.Start();
            bytesCountWatcher.Start();
            totalBytesWatcher.Start();
            filesWatcher.Start();
            completionWatcher.Start();
            downloadTimeWatcher.Start();

            processCheckTimer.Start();
            completionCheckTimer.Start();
        }


        /// <summary>
        /// Runs on the close timer's thread. If a new update is in progress and resetFwDownload is
        /// set, the window stays and is reset instead of exiting.
        /// </summary>
        protected override void CloseApplication(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS) == 1 &&
                resetFwDownload)
            {
                ToolboxDebug.LogMsg("Detected another FW update.");
                ResetForNewFWDownload();
            }
            else
            {
                Dispose();
                Exit();
            }
        }

        /// <summary>
        /// Timers are stopped first so a check cannot fire while results are shown. The reboot flag
        /// wins over the error value, and only an error value of 0 counts as success.
        /// </summary>
        protected override void DisplayFinalResults()
        {
            // Stop timers if they're running
            processCheckTimer.Stop();
            completionCheckTimer.Stop();

            StateManager.Instance.Stop();

            lock (UserInterface)
            {
                if (rebootRequired)
                {
                    ToolboxDebug.LogMsg("Firmware detected reboot required.");
                    // The constant equals the registry error value, because rebootRequired is set
                    // only when they match.
                    UserInterface.SetFailure(StateManager.Instance.GetState(), ERROR_REBOOT_REQUIRED);
                }
                else if (GetFwUpdateRegValue(REG_VALUE_ERROR) == 0)
                {
                    ToolboxDebug.LogMsg("Firmware update complete. Displaying final results and quitting.");
                    UserInterface.SetSuccess(GetFwUpdateRegValue(REG_VALUE_UPDATE_TIME));
                }
                else
                {
                    ToolboxDebug.LogMsg("Firmware update failed. Displaying error.");
                    UserInterface.SetFailure(StateManager.Instance.GetState(), GetFwUpdateRegValue(REG_VALUE_ERROR));
                }
            }

        }

        private void ResetForNewFWDownload()
        {
            // stop user interface from closing
            ToolboxDebug.LogMsg("Resetting states for new FW update.");

            lock (UserInterface)
            {
                applicationCloseTimer.Stop();
            }

            // reset state manager
            StateManager.Instance.Reset();

            // subscribe to updates to percent complete for the ui
            StateManager.Instance.PercentChanged += HandlePercentChangedEvent;
            // Progress is zeroed before the fields are refilled from the registry.
            UserInterface.SetPercent(0);

            // reset UI fields
            InitializeUIFields();

            // start timers for new watcher
            processCheckTimer.Start();
            completionCheckTimer.Start();
        }

        /// <summary>
        /// Blocks until every watcher has finished, one after another in this order.
        /// </summary>
        protected override void Join()
        {
            // blocks until watcher finishes
            stateWatcher.Join();
            bytesCountWatcher.Join();
            totalBytesWatcher.Join();
            filesWatcher.Join();
            completionWatcher.Join();
            downloadTimeWatcher.Join();
        }
    }
}
