using System;
using System.Linq;
using System.Timers;

using System.Security.Permissions;

namespace FwUpdateUI
{
    /// <summary>
    /// This class is used to observe reset function that is implemented in FDT for
    /// firmware updates when the object prepares ports.
    /// </summary>
    sealed class ResetObserver : ObserverBase
    {

        /// <summary>
        /// Performs object construction, creates the watcher and the timers, and starts them.
        /// </summary>
        public ResetObserver()
        {
            // Check if we are running on supported OS version
            if (!CheckSupportedOS())
            {
                ToolboxDebug.LogMsg("Operating system not supported. Exiting.");
                Environment.Exit(1);
            }

            // Only UpdateInProgress is required. The other values read as 0 when missing.
            if (!CheckRegistryKey())
            {
                ToolboxDebug.LogMsg("Missing Registry key or value. Exiting.");
                Environment.Exit(1);
            }

            int uiType = GetFwUpdateRegValue(REG_VALUE_UI_TYPE);
            // UIMode 1 to 3 all get the simple form. Any other value, including a missing one read
            // as 0, runs without UI and exits.
            if (uiType == 1 || uiType == 2 || uiType == 3)
            {
                ToolboxDebug.LogMsg("Reset being performed, using Simple Windows Forms UI.");
                UserInterface = new FwUpdateUIFormSimple();
            }
            else
            {
                ToolboxDebug.LogMsg("Registry set to not use a UI. Quitting.");
                // Closed here because the usual Exit path, which closes the key, is skipped.
                FwDownloadRegKey.Close();
                Environment.Exit(0);
            }

            // The interval-based handler, so the delay comes from the UI's close request.
            UserInterface.CloseUI += HandleUICloseEvent;

            
            // Watcher that monitors relevant registry values
            completionWatcher = makeWatcherForRegValue(REG_VALUE_UPDATE_IN_PROGRESS, new RegistryChangeEventHandler(HandleCompletionEvent));

            // The close application timer will close the UI after a delay allowing
            // the user to see the result before the UI closes, and the application will terminate.
            applicationCloseTimer = new Timer(SHOW_RESULTS_INTERVAL);

            // One-shot, so CloseApplication runs once after the delay.
            applicationCloseTimer.AutoReset = false;

            applicationCloseTimer.Elapsed += new ElapsedEventHandler(CloseApplication);

            // Timer that performs process checking
            Fdt2DllInUse = GetFwUpdateRegValue(REG_VALUE_USE_FDT2_DLL);
            processCheckTimer = new Timer(PROCESS_CHECK_INTERVAL);
            processCheckTimer.Elapsed += new ElapsedEventHandler(processCheck);

            UserInterface.MakeVisible();

            // UpdateInProgress 2 means the reset is still running. Any other value shows the
            // results at once, and no watcher or timer is started.
            if (GetFwUpdateRegValue(REG_VALUE_UPDATE_IN_PROGRESS) != 2)
            {
                DisplayFinalResults();
            }
            else
            {
                InitializeUIFields();
                // Started after the UI is visible and initialized, so change events never reach an
                // unset form.
                Start();
            }
        }
        

        /// <summary>
        /// Check HKLM/SOFTWARE/JalleTro Inc./FwDownload registry for presence of
        /// registry keys.
        /// </summary>
        /// <returns></returns>
        protected override bool CheckRegistryKey()
        {
            if ((FwDownloadRegKey.GetValue(REG_VALUE_UPDATE_IN_PROGRESS) != null))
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
                UserInterface.InitializeResetFields();
            }
        }


        /// <summary>
        /// Starts the completion watcher thread and the process check timer.
        /// </summary>
        protected override void Start()
        {
            ToolboxDebug.LogMsg("Starting watchers and timers.");
            // Start monitoring UpdateInProgress
            completionWatcher.Start();

            processCheckTimer.Start();
        }

        protected override void CloseApplication(Object sender, ElapsedEventArgs e)
        {
            // There will be no restart as Reset only performed on the prepare ports, not
            // outside of FDT. Also, all regkeys will be deleted if FDT reset performed.
            Dispose();
            // Exit joins completionWatcher. If the results were shown from the constructor, the
            // watcher never started and Join returns at once.
            Exit();
        }

        /// <summary>
        /// Based on the error registry value, the correct success or error
        /// message is displayed.
        /// </summary>
        protected override void DisplayFinalResults()
        {       
            // Stops process checks so a tool that exits afterwards is not reported as a crash.
            processCheckTimer.Stop();

            lock (UserInterface)
            {
                if (GetFwUpdateRegValue(REG_VALUE_ERROR) == 0)
                {
                    UserInterface.SetSuccessPCIeReset();
                }
                else
                {
                    // -1 stands for no state, because this observer never advances StateManager.
                    UserInterface.SetFailure(-1, GetFwUpdateRegValue(REG_VALUE_ERROR));
                }
            }
        }

        protected override void Join()
        {
            ToolboxDebug.LogMsg("Starting to join watcher threads.");
            // Only completionWatcher exists here. Exit has already signaled ExitEvent, so this
            // wait ends.
            completionWatcher.Join();
        }
    }
}
