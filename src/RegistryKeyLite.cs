using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace FwUpdateUI
{
    /// <summary>
    /// Lightweight safe handle around a registry key opened under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistryKeyLite: SafeHandle
    {
        /// <summary>
        /// Creates an invalid handled RegistryKeyLite.
        /// </summary>
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public RegistryKeyLite() : base(IntPtr.Zero, true) { }

        /// <summary>
        /// Opens a registry key at HKEY_LOCAL_MACHINE at the specified path given by subkey.  A valid handle is returned
        /// if successfully opened.
        /// </summary>
        /// <param name="subKey">An absolute path in this rreg key, relative to the key object itself, otherwise known
        /// as the registry path that starts from HKLM.</param>
        /// <param name="options">flags that specify permissions and access.</param>
        /// <returns></returns>
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public bool OpenKey(string subKey, int options)
        {
            // Open the root hkey at 0x80000002L which corresponds to HKEY_LOCAL_MACHINE
            UIntPtr hkey = (UIntPtr)0x80000002u;

            // Open the subkey
            IntPtr hsubkey;
            // The predefined HKLM handle needs no closing. Only the opened subkey belongs to this
            // SafeHandle, and 0 is ERROR_SUCCESS.
            if (NativeMethods.RegOpenKeyEx(hkey, subKey, 0, options, out hsubkey) == 0x0)
            {
                // From here on, ReleaseHandle closes the key when this object is disposed or
                // finalized.
                SetHandle(hsubkey);
                return true;
            }
            else
            {
                // Error opening key at subkey
                return false;
            }
        }


        /// <summary>
        /// Marshals and returns REG_DWORD values for a given value field.
        /// </summary>
        /// <param name="value">The name of the REG_DWORD value in the registry, e.g "UpdateInProgress"</param>
        public object GetValue(string value)
        {
            int data = 0;
            // Buffer size of 4 bytes. A larger value makes the query fail and return null instead
            // of being truncated.
            int dataSize = sizeof(int);

            if (NativeMethods.RegQueryValueEx(handle, value, null, IntPtr.Zero, out data, out dataSize) == 0)
            {
                // Returned as a boxed int, which callers unbox with an (int) cast.
                return data;
            }

            ToolboxDebug.LogMsg("Registry query on value " + value + " failed.");
            // null covers both a missing value and a closed or invalid handle. RegistryWatcher
            // treats it as the key being gone.
            return null;
        }

        /// <summary>
        /// Synchronous form: blocks until any value in the key or its subkeys is written.
        /// </summary>
        public bool ListenForKeyChange()
        {
            // Listen for changes.
            return NativeMethods.RegNotifyChangeKeyValue(handle,
                                                         true,
                                                         NativeMethods.REG_NOTIFY_CHANGE.LAST_SET,
                                                         IntPtr.Zero, 
                                                         false) == 0x0;
        }
        /// <summary>
        /// Asynchronous form: returns at once and signals hEvent on the next write under the key.
        /// The registration fires only once, so it has to be renewed after each signal, as
        /// RegistryWatcher does.
        /// </summary>
        public bool ListenForKeyChange(IntPtr hEvent)
        {
            // Listen for changes asynchonously
            // Return when changed or when hEvent is signaled.
            return NativeMethods.RegNotifyChangeKeyValue(handle,
                                                         true,
                                                         NativeMethods.REG_NOTIFY_CHANGE.LAST_SET,
                                                         hEvent, 
                                                         true) == 0x0;
        }

        #region SafeHandle Members
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        protected override bool ReleaseHandle()
        {
            // 0 is ERROR_SUCCESS from RegCloseKey. An invalid handle reports failure without a
            // call.
            return !IsInvalid && (NativeMethods.RegCloseKey(this.handle) == 0x0);
        }

        /// <summary>
        /// Zero, the value set by the constructor, marks a key that was never opened.
        /// </summary>
        public override bool IsInvalid
        {
            [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
            get { return this.handle == IntPtr.Zero;}
        }

        #endregion
    }
}
