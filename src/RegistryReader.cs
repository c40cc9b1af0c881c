using System;
using System.Linq;
using System.Security.Permissions;

namespace FwUpdateUI
{
    /// <summary>
    /// This class reads the values UpdateInProgress, UIMode, and UseFdt2Dll
    /// in the registry key under HKEY_LOCAL_MACHINE\SOFTWARE\JalleTro Inc.\FwDownload.  UpdateInProgress
    /// indicates which task FDT is performing, while UIMode indicates what type of UI should be
    /// displayed.
    /// </summary>
    public class RegistryReader : IDisposable
    {
        // Registry root
        protected const string REG_HKLM = "HKEY_LOCAL_MACHINE";

        // Registry key and value names
        protected const string REG_KEY_FW_DOWNLOAD = @"SOFTWARE\\JalleTro Inc\\FwDownload";
        protected const string REG_KEY_FW_DOWNLOAD_WOW64 = @"SOFTWARE\\Wow6432Node\\JalleTro Inc\\FwDownload";
        protected const string REG_VALUE_BYTES_DOWNLOADED = "BytesDownloaded";
        protected const string REG_VALUE_DOWNLOAD_TIME = "DownloadTime";
        protected const string REG_VALUE_ERROR = "Error";
        protected const string REG_VALUE_FILE_COUNT = "FileCount";
        protected const string REG_VALUE_STATE = "State";
        protected const string REG_VALUE_TOTAL_BYTES = "TotalBytes";
        protected const string REG_VALUE_UPDATE_TIME = "UpdateTime";
        protected const string REG_VALUE_UPDATE_IN_PROGRESS = "UpdateInProgress";
        protected const string REG_VALUE_UI_TYPE = "UIMode";
        protected const string REG_VALUE_USE_FDT2_DLL = "UseFdt2Dll";
        /// <summary>
        /// Read only by HandleUICloseEventTimed, which falls back to 5000 ms when the value is
        /// missing or not positive.
        /// </summary>
        protected const string REG_VALUE_DISPLAY_TIME = "DisplayTime";
        

        /// <summary>
        /// FDT has to inform FwUpdateUI of the task it is about to perform. If FDT2 is using DLL,
        /// it does not set this interface.
        /// </summary>
        protected RegistryKeyLite FwDownloadRegKey;
        protected int fdtTask;

        // FDT Task
        protected const int FDT_TASK_NONE = 0;
        protected const int FDT_TASK_FIRMWARE_UPDATE = 1;
        protected const int FDT_TASK_PCIE_RESET = 2;

        // Regsitry Values
        protected const int REG_TRUE = 1;
        protected const int REG_FALSE = 0;

        // Registry path in native registry view
        protected string absoluteRegPath = "";

        /// <summary>
        /// Constructor.  Creates the RegistryKey object and opens the handle for reading it immediately.
        /// </summary>
        public RegistryReader()
        {
            // Open the key for reading (KEY_READ access) in the native view
            FwDownloadRegKey = new RegistryKeyLite();
            // Opened once for the process lifetime. Every value read and every watcher thread
            // shares this one handle.
            if (false == FwDownloadRegKey.OpenKey(REG_KEY_FW_DOWNLOAD, 0x20019))
            {
                // Without the key there is nothing to monitor
                ToolboxDebug.LogMsg("Could not find FwDownload key in native registry view");

                // Ends the process before any observer is built, with exit code 0.
                Environment.Exit(0);
            } 
            else
            {
                ToolboxDebug.LogMsg("Found FwDownload key in native registry view");
                // Used only in log text by makeWatcherForRegValue.
                absoluteRegPath = REG_KEY_FW_DOWNLOAD;
            }
        }

        /// <summary>
        /// Returns the value at the given name.
        /// </summary>
        /// <param name="valueName"></param>
        public int GetFwUpdateRegValue(string valueName)
        {
            object value = FwDownloadRegKey.GetValue(valueName);
            if (value != null)
            {
                // The key holds 32-bit REG_DWORD values, and GetValue returns them as a boxed int.
                return (int)value;
            }
            else
            {
                ToolboxDebug.LogMsg(valueName + " value does not exist or is null");
                // A missing value reads as 0, the same as an explicit 0. For Error this means no
                // error, and for UpdateInProgress it means not in progress.
                return 0;
            }
        }

        /// <summary>
        /// Reads UpdateInProgress value from the registry key.
        /// </summary>
        /// <returns></returns>
        public int GetObserverType()
        {
            // There is no fallback here: a missing UpdateInProgress value returns null, and the
            // unboxing cast throws.
            return (int)FwDownloadRegKey.GetValue(REG_VALUE_UPDATE_IN_PROGRESS);
        }

        /// <summary>
        /// Close the handle to the opened registry key.
        /// </summary>
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand)]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Watcher threads use this handle too, which is why Exit joins them before closing
                // the key.
                FwDownloadRegKey.Dispose();
            }
        }

        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public void Dispose()
        {
            // Take this object off the finalization queue and prevent a finalizer call.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
