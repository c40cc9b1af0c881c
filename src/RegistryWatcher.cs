using System;
using System.Linq;
using System.Threading;

namespace FwUpdateUI
{
    /// <summary>
    /// Class that continually polls a registry value and calls a delegate when the value changes.
    /// </summary>
    class RegistryWatcher
    {
        public const UInt32 NUM_OF_HANDLES = 2; // Watching for a changed event or signal to exit
        /// <summary>
        /// With bWaitAll false, WaitForMultipleObjects returns the lowest signaled index, so exit
        /// wins when both events are set.
        /// </summary>
        public const UInt32 EXIT_EVENT_SIGNALED = 0; // Wait Event index for exit signal
        public const UInt32 REG_CHANGE_EVENT_SIGNALED = 1; // Wait Event index for reg change signal
        /// <summary>
        /// Thread that does the polling.
        /// </summary>
        private Thread monitorThread;

        /// <summary>
        /// Registry key to monitor.
        /// </summary>
        private RegistryKeyLite Key;

        /// <summary>
        /// Name of the value in the key to monitor.
        /// </summary>
        private string Value;

        /// <summary>
        /// Owned by the observer and shared by all watchers. This class never closes it.
        /// </summary>
        private IntPtr exitEvent;

        /// <summary>
        /// Delgate to call when the value changes.
        /// </summary>
        private event ObserverBase.RegistryChangeEventHandler changeEventHandler;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="regKey">the registry key object</param>
        /// <param name="regValue">the name of the value to monitor,
        /// valid registry values are defined in <c>RegistryReader</c>.</param>
        /// <param name="handler"></param>
        public RegistryWatcher(RegistryKeyLite regKey, string regValue, ObserverBase.RegistryChangeEventHandler handler, IntPtr ExitEvent)
        {
            // set the registry key object
            changeEventHandler = handler;
            Value = regValue;
            Key = regKey;

            // Watch in separate thread
            monitorThread = new Thread(new ThreadStart(registryWatcherThread));

            // Event to wait for to die
            exitEvent = ExitEvent;
        }

        /// <summary>
        /// Starts this watcher's thread.
        /// </summary>
        public void Start()
        {
            // A finished thread cannot be started again, so each watcher runs one thread in its
            // lifetime.
            if (!monitorThread.IsAlive)
            {
                monitorThread.Start();
            }
        }

        public void Join()
        {
            if (monitorThread.IsAlive)
            {
                monitorThread.Join();
            }
        }

        /// <summary>
        /// Thread function.  Polls the registry value.  If the value has changed, the changeEventHandler
        /// delegate is invoked.
        /// </summary>
        private void registryWatcherThread()
        {
            int previousValue = 0;
            // Manual-reset, so the event stays set until the ResetEvent below.
            IntPtr hEvent = NativeMethods.CreateEvent(IntPtr.Zero, true, false, null);

            IntPtr[] WaitEvents = new IntPtr[NUM_OF_HANDLES];
            WaitEvents[EXIT_EVENT_SIGNALED] = exitEvent;
            WaitEvents[REG_CHANGE_EVENT_SIGNALED] = hEvent;

            while (true)
            {
                // Cache our value
                previousValue = (int)Key.GetValue(Value);

                // The notification fires for a write to any value under the key, which is why the
                // watched value is compared with the cached one below.
                Key.ListenForKeyChange(hEvent);

                uint nEvent = NativeMethods.WaitForMultipleObjects(NUM_OF_HANDLES, WaitEvents, false, NativeMethods.INFINITE);
                if( nEvent == REG_CHANGE_EVENT_SIGNALED ){

                    // Without this reset the manual-reset event would stay signaled, and the next
                    // wait would return at once.
                    NativeMethods.ResetEvent(hEvent);

                    if (Key.GetValue(Value) == null)
                    {
                        // Registry key is gone, shutdown wait.
                        ToolboxDebug.LogMsg("Registry value for " + Value + " returned null; the handle was closed or the registry key does not exist.");
                        // The loop ends here and the thread closes its event, so this value is no
                        // longer watched.
                        break;
                    }

                    // If we did not wake up because of an exit event, and the values weren't what we started with,
                    // there was a change, so call our event handler delegate.
                    if ((int)Key.GetValue(Value) != previousValue)
                    {
                        // The handler runs on this watcher thread, not on the UI thread.
                        changeEventHandler(this);
                    }
                }
                else if (nEvent == EXIT_EVENT_SIGNALED)
                {
                    break;
                }
            }

            NativeMethods.CloseHandle(hEvent);

        }
    }
}
