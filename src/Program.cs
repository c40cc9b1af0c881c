using System;
using System.Linq;

using System.Windows.Forms;
using System.Threading;


namespace FwUpdateUI
{
    /// <summary>
    /// Main program class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Entry point.  Prints a log message of a token to denote the start of the program,
        /// reads the needed values from the registry, initializes the UI and ObserverBase,
        /// and starts the UI.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Mutex prevents launching FwUpdateUI tool more than once. If one instance is already
            // running, the second one will fail to acquire Mutex.
            bool result = true;
            // The mutex name is local to the session. Only the instance that gets result true owns
            // it. A later one skips logging and the power request and ends.
            using (Mutex mutex = new Mutex(true, "FwUpdateUI", out result))
            {
                // if first instance succeeded to open Mutex, its 'result' will be true
                if (result)
                {
                    ToolboxDebug.Initialize();
                    ToolboxDebug.LogMsg("Application starting.");
                    
                    // Set before any UIText string is built, including the power request reason
                    // below.
                    UIText.EstablishCulture();

                    // This power request is expected to keep PC awake while FW download is
                    // in progress.
                    NativeMethods.POWER_REQUEST_CONTEXT context;
                    context.Version = NativeMethods.POWER_REQUEST_CONTEXT_VERSION;
                    context.Flags = NativeMethods.POWER_REQUEST_CONTEXT_SIMPLE_STRING;
                    context.SimpleReasonString = UIText.PowerRequestReasonString();

                    // The power request is cleared when the application stops.
                    IntPtr PowerRequest = NativeMethods.PowerCreateRequest(ref context);
                    // A system-required request keeps the system from sleeping while the update is
                    // in progress.
                    NativeMethods.PowerSetRequest(PowerRequest, NativeMethods.PowerRequestType.PowerRequestSystemRequired);

                    try
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);

                        // Read the UpdateInProgress registry value
                        // to determine which observer to initialize
                        ToolboxDebug.LogMsg("Constructing UI.");
                        // The constructor ends the process if the FwDownload key is missing, so
                        // the code below can assume the key is open.
                        RegistryReader regRead = new RegistryReader();

                        // UpdateInProgress selects the observer: 1 is a firmware update, 2 a
                        // reset, 3 message display.
                        int observerType = regRead.GetObserverType();

                        bool startApplication = true;

                        // Assess what type of observer this process should be, and construct the appropriate object
                        switch (observerType)
                        {
                            case 0:
                                // This will be the case when exiting from the UI, and resetting the process.
                                ToolboxDebug.LogMsg("Registry indicates that FDT is not performing a task the UI monitors.");
                                // No message loop starts, so the process ends right after the
                                // power request is cleared.
                                startApplication = false;
                                break;
                            case 1:
                                ToolboxDebug.LogMsg("Constructing FwUpdateObserver.");
                                // The observer is not stored. It acts through the handlers and
                                // timers its constructor sets up.
                                new FwUpdateObserver();
                                break;
                            case 2:
                                ToolboxDebug.LogMsg("Constructing ResetObserver.");
                                new ResetObserver();
                                break;
                            case 3:
                                ToolboxDebug.LogMsg("Constructing MsgDisplayObserver.");
                                new MsgDisplayObserver();
                                break;
                        }

                        if (startApplication)
                        {
                            // There is no main form, so Run returns only when the message loop is
                            // told to exit. The observers' Exit ends the process with
                            // Environment.Exit instead.
                            Application.Run();
                        }
                    }
                    finally
                    {
                        // Use 'finally' block to ensure that power request is always cleared.
                        NativeMethods.PowerClearRequest(PowerRequest, NativeMethods.PowerRequestType.PowerRequestSystemRequired);
                        NativeMethods.CloseHandle(PowerRequest);
                    }

                    ToolboxDebug.LogMsg("Application stopping.");

                    ToolboxDebug.EndLog();
                }
            }
        }
    }
}
