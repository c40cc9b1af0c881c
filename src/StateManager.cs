using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace FwUpdateUI
{
    // The singleton StateManager class manages state transitions in the FW Update Tool (UI).
    // It stores a list of objects representing each application state and their shares out
    // of 100 percent, from which it calculates percents of completion. Each state object
    // may take a ProgressMagnitute to specify how many increments are needed in order for
    // that state to be considered complete.
    public class StateManager
    {
        private static StateManager instance;
        /// <summary>
        /// Indexed by EnumeratedStates value: states[n] belongs to the state numbered n, with
        /// zero-share placeholders at unused numbers such as 0 and 7.
        /// </summary>
        private List<State> states;
        private int activeState;
        /// <summary>
        /// Integer percent credited to finished states. Each share is truncated when added, and
        /// StateShareAsPercent spreads the lost fractions over later states.
        /// </summary>
        private int pastPercentComponent;
        /// <summary>
        /// Last computed percent of the active state, before pastPercentComponent is added.
        /// </summary>
        private int statePercentComponent;

        /// <summary>
        /// Raised on the caller's thread from AdvanceState, and from State timer callbacks, which
        /// System.Timers.Timer runs on thread-pool threads. Handlers that touch the form must
        /// marshal to the UI thread themselves.
        /// </summary>
        public event EventHandler<PercentChangedEventArgs> PercentChanged;

        /// <summary>
        /// Estimates and intervals are in milliseconds. A timed state's magnitude is its estimate,
        /// and each tick adds the interval to its headway, so MODEM_CONFIG_ESTIMATE gives 22 ticks
        /// of 1 s before overtime.
        /// </summary>
        const int STANDARD_INTERVAL = 1000;
        const int MODEM_CONFIG_ESTIMATE = 22000;
        const int MODEM_PREPARATION_ESTIMATE = 30000;
        const int APP_MODE_RESET_ESTIMATE = 25000;
        const int DOWNLOAD_VALIDATION_ESTIMATE = 13000;
        /// <summary>
        /// In overtime the configuration state's 220 shares become 200, and it runs 300000 ms in
        /// 3000 ms steps, 100 ticks.
        /// </summary>
        const int MODEM_CONFIG_OVERTIME_SHARES = 200;
        const int MODEM_CONFIG_OVERTIME_ESTIMATE = 300000;
        const int MODEM_CONFIG_OVERTIME_INTERVAL = 3000;

        /// <summary>
        /// Values double as list indexes and as the order AdvanceState walks, which only moves
        /// forward. A value with no case in shares weighs 1, and one with no case in StatusString
        /// shows an empty string.
        /// </summary>
        public enum EnumeratedStates
        {
            TOOL_INITIALIZATION_STATE = 1,
            FW_FILE_VALIDATION_STATE = 2,
            MODEM_VALIDATION_STATE = 3,
            MODEM_PREPARATION_STATE = 4,
            DOWNLOAD_PROTOCOL_CONFIG_STATE = 5,
            FIRMWARE_DOWNLOAD_STATE = 6,
            MODEM_CONFIGURATION_STATE = 8,
            APP_MODE_RESET_STATE = 9,
            DOWNLOAD_VALIDATION_STATE = 10,
            TOOL_SHUTDOWN_STATE = 11,
        }

        /// <summary>
        /// Relative weights, not percents: with the zero-share placeholders they total 815, so
        /// MODEM_PREPARATION_STATE alone is 300/815, about 37%. States not listed here weigh 1.
        /// </summary>
        private static int shares(int state)
        {
            switch(state)
            {
                case (int)EnumeratedStates.MODEM_VALIDATION_STATE:
                    return 4;
                case (int)EnumeratedStates.MODEM_PREPARATION_STATE:
                    return 300;
                case (int)EnumeratedStates.DOWNLOAD_PROTOCOL_CONFIG_STATE:
                    return 3;
                case (int)EnumeratedStates.FIRMWARE_DOWNLOAD_STATE:
                    return 35;
                case (int)EnumeratedStates.MODEM_CONFIGURATION_STATE:
                    return 220;
                case (int)EnumeratedStates.APP_MODE_RESET_STATE:
                    return 150;
                case (int)EnumeratedStates.DOWNLOAD_VALIDATION_STATE:
                    return 100;
                default:
                    return 1;
            }
        }

        public static StateManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new StateManager();
                return instance;
            }
        }

        /// <summary>
        /// The constructor initializes the state objects with their number of shares
        /// out of 100 percent and their magnitudes if appropriate.
        /// </summary>
        private StateManager()
        {
            states = new List<State>();
            Reset();

            // Covering 0 through TOOL_SHUTDOWN_STATE keeps list position equal to enum value.
            // Undefined numbers get placeholders that add nothing to TotalShares.
            for (int i = 0; i <= (int)EnumeratedStates.TOOL_SHUTDOWN_STATE; i++)
            {
                if (!Enum.IsDefined(typeof(EnumeratedStates), i))
                {
                    AddNullState();
                    continue;
                }
                // Timed states advance on their own clock. The rest have magnitude 1 and move only
                // through AdvanceStateProgress or ModifyStateMagnitude.
                switch(i)
                {
                    // Only the configuration state has overtime.
                    case (int)EnumeratedStates.MODEM_CONFIGURATION_STATE:
                        AddNewTimedState(shares(i), MODEM_CONFIG_ESTIMATE, STANDARD_INTERVAL, MODEM_CONFIG_OVERTIME_SHARES, MODEM_CONFIG_OVERTIME_ESTIMATE, MODEM_CONFIG_OVERTIME_INTERVAL);
                        break;
                    case (int)EnumeratedStates.MODEM_PREPARATION_STATE:
                        AddNewTimedState(shares(i), MODEM_PREPARATION_ESTIMATE, STANDARD_INTERVAL);
                        break;
                    case (int)EnumeratedStates.APP_MODE_RESET_STATE:
                        AddNewTimedState(shares(i), APP_MODE_RESET_ESTIMATE, STANDARD_INTERVAL);
                        break;
                    case (int)EnumeratedStates.DOWNLOAD_VALIDATION_STATE:
                        AddNewTimedState(shares(i), DOWNLOAD_VALIDATION_ESTIMATE, STANDARD_INTERVAL);
                        break;
                    default:
                        AddNewState(shares(i));
                        break;
                }
            }
        }

        /// <summary>
        /// Resets all StateManager fields to their original values.
        /// </summary>
        public void Reset()
        {
            // Only the counters are cleared; the State objects keep their headway, shares and
            // event subscriptions.
            activeState = 0;
            pastPercentComponent = 0;
            statePercentComponent = 0;
        }

        /// <summary>
        /// Advances the StateManager from its current state to a specified
        /// state. After the state has been changed, this method subscribes
        /// to the event of the new state such that if progress occurs for a
        /// state, the event will fire and the percent of completion will
        /// be updated.
        /// </summary>
        /// <param name="state">State to change to</param>
        public void AdvanceState(int state)
        {
            // Moves only forward. A lower or equal state is logged and ignored, with no percent
            // event.
            if(state < activeState)
            {
                ToolboxDebug.LogMsg("Tried to set state to " + state + " (" + UIText.StatusString(state) + ")" +
                ", which is less than the current state, " + activeState + " (" + UIText.StatusString(activeState) + ").");
                return;
            }
            if(state == activeState)
            {
                ToolboxDebug.LogMsg("Tried to set state to " + state + " (" + UIText.StatusString(state) + ")" +
                ", which is already the current state.");
                return;
            }
            // Each step ends one state and credits its share, so jumping ahead counts every state
            // in between as complete; those states are begun and ended at once.
            while (state > activeState && activeState < (int)EnumeratedStates.TOOL_SHUTDOWN_STATE)
                IncrementState();
            // Only the landing state is subscribed, so states passed over never report progress to
            // the manager.
            Subscribe();

            /* For when a view wants to advance its fields to the current percent
             * when it is done initializing. */

            OnPercentChange(new PercentChangedEventArgs(CurrentPercent()));
        }

        /// <summary>
        /// Increments a state's internal numerator (progress) by some amount.
        /// If the state does not have a specified total magnitude, this
        /// function will do nothing. Otherwise, the state is asked to increment,
        /// and whether it does will trigger it to fire its progress event.
        /// </summary>
        /// <param name="state">State to set progress for</param>
        /// <param name="progress">Progress to increment by</param>
        public void AdvanceStateProgress(int state, int progress)
        {
            // progress is the new absolute headway, not an added amount. Calls for any state other
            // than the active one are dropped, as are values above the magnitude.
            if (state == activeState)
                states[activeState].Advance(progress);
        }

        /// <summary>
        /// The active state is accessible by other objects (namely pages)
        /// to check against when some event take place asynchronously.
        /// </summary>
        /// <returns>The current state</returns>
        public int GetState()
        {
            return activeState;
        }

        /// <summary>
        /// Allows modification of a state's total magnitude in the event
        /// that a state, meaning a page, was initialized before a certain
        /// value was computed, like the number of files to process.
        /// </summary>
        /// <param name="index">State to modify</param>
        /// <param name="magnitude">New magnitude</param>
        public void ModifyStateMagnitude(int index, int magnitude)
        {
            // The replacement is an untimed State with zero headway and no subscribers; the old
            // one's timer is stopped, and its overtime setup is not carried over. Only the active
            // state is resubscribed here; a later one is subscribed when AdvanceState reaches it.
            states[index].End();
            states[index] = new State(states[index].shares, magnitude);
            if (index == activeState)
                Subscribe();
        }

        /// <summary>
        /// This method is called by the application lifecycle when the form
        /// closes, making sure all State objects are terminated. Puts them to bed
        /// should their background workers still be running.
        /// </summary>
        public void Stop()
        {
            // Earlier states were stopped when left, so only the active state's timer can still be
            // running.
            states[activeState].End();
        }

        /*********************************************************************************
                                        PRIVATE METHODS
        *********************************************************************************/

        /// <summary>
        /// Calculates the percent an entire state is worth out of the total
        /// number of shares remaining. This prevents states extending beyond
        /// 100% percent including pasts states that may not have included
        /// their full percentage for whatever reason. Then, multiplies that
        /// share by the number of percents remaining. A state may have four
        /// shares but only entail three percent, and that is accounted for.
        /// </summary>
        /// <returns>The percent a state occupies</returns>
        private double StateShareAsPercent()
        {
            // This is the active state's part of the shares not yet passed, scaled to the percent
            // not yet credited. Entering MODEM_PREPARATION_STATE with 0 credited: 300 / (815 - 6)
            // * 100 ≈ 37.08. It must be read before activeState or shares change.
            return states[activeState].shares / (double)(TotalShares() - CurrentShares()) * (100 - pastPercentComponent);
        }

        /// <summary>
        /// Calculates the total percentage the entire utility has done in the current state.
        /// The CurrentPercent is a sum of pastPercents, which incorporate fully completed states,
        /// and the current percent of the active state, calculated with the progress against the magnitude
        /// and the share that that state is percentage-wise against the remaining state preflight.
        /// </summary>
        /// <returns>Total percent</returns>
        private int CurrentPercent()
        {
            // Example: MODEM_PREPARATION_STATE at 15000 of 30000 ms gives 0.5 * 37.08, truncated
            // to 18, plus the credited percent.
            statePercentComponent = (int)(states[activeState].progressRatio() * StateShareAsPercent());
            if (statePercentComponent < 0 || statePercentComponent > 100) return pastPercentComponent; // avoid potential out of range error
            return pastPercentComponent + statePercentComponent;
        }

        /// <summary>
        /// Sums up the number of shares completed by states preceding this one.
        /// </summary>
        /// <returns>The number of completed shares</returns>
        private int CurrentShares()
        {
            int shares = 0;
            for (int i = 0; i < activeState; i++)
                shares += states[i].shares;
            return shares;
        }

        /// <summary>
        /// Sums up the total numer of shares for the entire utility.
        /// </summary>
        /// <returns>Total shares</returns>
        private int TotalShares()
        {
            // Summed on every call, so overtime's change to the active state's shares moves the
            // total: 815 becomes 795 once configuration enters overtime.
            int shares = 0;
            foreach (State state in states)
                shares += state.shares;
            return shares;
        }

        /// <summary>
        /// Subscribes to the newly active state.
        /// </summary>
        private void Subscribe()
        {
            // Handlers are added and never removed, so each call on the same State object adds
            // another handler.
            states[activeState].ProgressChanged += HandleProgressChangedEvent;
            states[activeState].OvertimeBegin += HandleOvertimeBeginEvent;
        }

        /// <summary>
        /// Increments the current state. This method adds the completed states
        /// sum of shares into pastPercentComponent so that the new active state's
        /// update percent can be calculated. It then sets the new active state and
        /// begins the process of asynchronous progress monitoring. In the event that
        /// the state being incremented to is undefined, meaning it is not included
        /// in the EnumeratedStates enumeration, the method will continue to increment
        /// until a defined state is achieved.
        /// </summary>
        private void IncrementState()
        {
            // The share must be credited while activeState still points at the finished state.
            states[activeState].End();
            pastPercentComponent += (int)StateShareAsPercent();
            // The index never passes TOOL_SHUTDOWN_STATE, which keeps states[activeState] in
            // range.
            if (activeState + 1 > (int)EnumeratedStates.TOOL_SHUTDOWN_STATE)
            {
                ToolboxDebug.LogMsg("Attempted to increment state beyond defined states.");
                return;
            }
            activeState++;
            // Placeholder numbers are skipped by recursing; each one credits its zero share.
            if (Enum.IsDefined(typeof(EnumeratedStates), activeState))
                states[activeState].Begin();
            else
                IncrementState();
        }

        /// <summary>
        /// The following methods are helper methods to add State structures such that
        /// when xml-esque syntax is used in the constructor, the code is more concise.
        /// </summary>

        private void AddNullState()
        {
            // Placeholder with zero shares, magnitude 1 and no timer, so Begin and End do nothing
            // and it adds nothing to the percent.
            states.Add(new State());
        }

        private void AddNewState(int shares)
        {
            states.Add(new State(shares));
        }

        private void AddNewState(int shares, int magnitude)
        {
            states.Add(new State(shares, magnitude));
        }

        private void AddNewTimedState(int shares, int estimate, int interval)
        {
            states.Add(new State(shares, estimate, interval));
        }

        private void AddNewTimedState(int shares, int estimate, int interval, int otShares, int otEstimate, int otInterval)
        {
            states.Add(new State(shares, estimate, interval, otShares, otEstimate, otInterval));
        }

        // Wrapper function to fire the PercentChanged event
        private void OnPercentChange(PercentChangedEventArgs e)
        {
            PercentChanged?.Invoke(this, e);
        }

        // Handler which recalculates total percentage on progress of the active state.
        private void HandleProgressChangedEvent(object sender, EventArgs e)
        {
            // Runs on whichever thread raised the State event, often a timer thread.
            OnPercentChange(new PercentChangedEventArgs(CurrentPercent()));
        }

        /// <summary>
        /// Handler for the overtime event. The StateManager uses this to set
        /// pastPercentComponent so that when the percent is calculated it will
        /// be labeled as complete since a state entering overtime has completed
        /// its percentage share within the utility. Then, the StateManager
        /// passes on the overtime event to the subscriber.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void HandleOvertimeBeginEvent(object sender, EventArgs e)
        {
            // Crediting must come before BeginOvertime, which swaps in the overtime shares and so
            // changes StateShareAsPercent. After this, the overtime run fills the uncredited
            // percent in proportion to its 200 shares. A state left before its timer's tick
            // arrived is no longer active and gets no overtime.
            if (sender != states[activeState]) return;
            pastPercentComponent += (int)StateShareAsPercent();
            states[activeState].BeginOvertime();
        }

        /// <summary>
        /// The class State is a helper class that stores information regarding
        /// a single state.
        /// </summary>
        private class State : IDisposable
        {
            /// <summary>
            /// Public and overwritten by BeginOvertime; StateManager reads it live for all its
            /// share arithmetic.
            /// </summary>
            public int shares;
            private int magnitude;
            /// <summary>
            /// Progress numerator, from 0 to magnitude; for timed states it is elapsed
            /// milliseconds.
            /// </summary>
            private int headway;
            private System.Timers.Timer timer;
            /// <summary>
            /// Set when overtime starts, so the next finish completes the state instead of starting
            /// overtime again.
            /// </summary>
            public bool inOvertime;
            private bool hasOvertime;
            private int otShares;
            private int otMagnitude;
            private int otInterval;

            /// <summary>
            /// ProgressChanged and OvertimeBegin fire when a state is making progress and has entered
            /// overtime, respectfully. Modules subscribing to ProgressChanged want to know when
            /// the utility has completed more work. Modules subscribing to OvertimeBegin want to
            /// implement views that represent an overtime operation that does not visibly change with time.
            /// </summary>
            public event EventHandler<EventArgs> ProgressChanged;
            public event EventHandler<EventArgs> OvertimeBegin;

            /// <summary>
            /// Magnitude 1 keeps progressRatio from dividing by zero.
            /// </summary>
            public State()
            {
                shares = 0;
                magnitude = 1;
                headway = 0;
                timer = null;
                inOvertime = false;
                hasOvertime = false;
                otShares = 0;
                otMagnitude = 0;
                otInterval = 0;
            }

            public State(int shares) : this()
            {
                this.shares = shares;
            }

            public State(int shares, int magnitude) : this(shares)
            {
                this.magnitude = magnitude;
            }

            /// <summary>
            /// The timer is created stopped and runs only between Begin and End or after
            /// BeginOvertime.
            /// </summary>
            public State(int shares, int magnitude, int interval) : this(shares, magnitude)
            {
                timer = new System.Timers.Timer(interval);
                timer.Elapsed += new ElapsedEventHandler(IntervalElapsed);
            }

            public State(int shares, int magnitude, int interval, int otShares, int otMagnitude, int otInterval) : this(shares, magnitude, interval)
            {
                hasOvertime = true;
                this.otShares = otShares;
                this.otMagnitude = otMagnitude;
                this.otInterval = otInterval;
            }

            public void Begin()
            {
                timer?.Start();
            }

            public void End()
            {
                timer?.Stop();
            }

            public double progressRatio()
            {
                // Example: 15000 / 30000 = 0.5; a placeholder gives 0 / 1.
                return headway / (double)magnitude;
            }

            public bool Advance(int newHeadway)
            {
                // Values above magnitude are rejected without an event, and an equal value
                // completes the state. Lower values are accepted, so progress can move back.
                if (newHeadway <= magnitude)
                {
                    headway = newHeadway;
                    OnProgressChange(new EventArgs());
                    return true;
                }
                return false;
            }

            private void IntervalElapsed(object sender, ElapsedEventArgs e)
            {
                // Runs on a thread-pool thread. With 1000 ms ticks and a 22000 estimate, ticks 1
                // to 21 report 1000 through 21000, and tick 22 reaches the estimate and stops the
                // timer.
                int newHeadway = headway + (int)timer.Interval;
                if (newHeadway < magnitude)
                    Advance(newHeadway);
                else
                {
                    timer.Stop();
                    // For a state with overtime, the first finish raises OvertimeBegin instead of
                    // completing. The overtime finish, or any state without overtime, sets headway
                    // to magnitude.
                    if (hasOvertime && !inOvertime)
                        OnOvertimeBegin(new EventArgs());
                    else
                        Advance(magnitude);
                }
            }

            /// <summary>
            /// Called by StateManager after it credits the ordinary share; headway restarts at 0
            /// against the overtime magnitude.
            /// </summary>
            public void BeginOvertime()
            {
                inOvertime = true;
                headway = 0;
                shares = otShares;
                magnitude = otMagnitude;
                timer.Interval = otInterval;
                timer.Start();
            }

            private void OnProgressChange(EventArgs e)
            {
                ProgressChanged?.Invoke(this, e);
            }

            private void OnOvertimeBegin(EventArgs e)
            {
                OvertimeBegin?.Invoke(this, e);
            }

            public void Dispose()
            {
                timer.Close();
                GC.SuppressFinalize(this);
            }
        }
    }
}
