using System;

namespace FwUpdateUI
{
    /// <summary>
    /// Instantiates an EventArgs object for PercentChanged used by
    /// StateManager and subscribed to by the containing form.
    /// </summary>
    public class PercentChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Overall integer percent computed by StateManager.CurrentPercent.
        /// </summary>
        public int percent;
        public PercentChangedEventArgs(int percent)
        {
            this.percent = percent;
        }
    }
}
