using System;

namespace FwUpdateUI
{
    /// <summary>
    /// Arguments of the <c>CloseUI</c> event. Holds the delay in milliseconds
    /// after which the application should close.
    /// </summary>
    public class ApplicationCloseEventArgs : EventArgs
    {
        /// <summary>
        /// Delay in milliseconds. 0 or less makes HandleUICloseEvent exit immediately.
        /// </summary>
        public int interval;

        public ApplicationCloseEventArgs(int interval)
        {
            this.interval = interval;
        }
    }
}
