using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FwUpdateUI.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, run in the test process.
    /// </summary>
    public class RuleTests
    {
        static readonly string Unrecoverable = "unrecoverable error. Recommended troubleshooting steps are: 1) Close other applications that may be using the device 2) Shut down and restart the system 3) Try a different device. If the problem persists, consult support.";
        static readonly string Reboot = "Your device is now restarting and will be ready in a few minutes. If desired, you may now manually close this application.";

        static RuleTests()
        {
            ProgramRun.InitializeLog();
        }

        [Fact]
        public void ErrorStringPicksTheTextOfTheCodeAndTheMessageSet()
        {
            Assert.Equal("device battery level is too low.", UIText.ErrorString(6, 7, UIText.SIMPLE_MESSAGES));
            Assert.Equal(Reboot, UIText.ErrorString(6, 12, UIText.SIMPLE_MESSAGES));
            Assert.Equal(Unrecoverable, UIText.ErrorString(6, 13, UIText.SIMPLE_MESSAGES));
            Assert.Equal("Update failed (Error 5).", UIText.ErrorString(6, 5, UIText.SIMPLE_MESSAGES));

            Assert.Equal(Reboot, UIText.ErrorString(6, 12, UIText.ADVANCED_MESSAGES));
            Assert.Equal("device battery level is too low. 7", UIText.ErrorString(6, 7, UIText.ADVANCED_MESSAGES));
            Assert.Equal(Unrecoverable + " 13", UIText.ErrorString(6, 13, UIText.ADVANCED_MESSAGES));
            Assert.Equal("error receiving update data. 5", UIText.ErrorString(6, 5, UIText.ADVANCED_MESSAGES));
            Assert.Equal("could not reset the device into download mode. 5", UIText.ErrorString(4, 5, UIText.ADVANCED_MESSAGES));
            Assert.Equal("unknown error 5", UIText.ErrorString(-1, 5, UIText.ADVANCED_MESSAGES));
        }

        [Fact]
        public void FileStringLeavesTheIndeterminateCountOut()
        {
            Assert.Equal("3 files updated", UIText.FileString(3));
            Assert.Equal(" files updated", UIText.FileString(0x11111111));
        }

        static StateManager NewStateManager()
        {
            return (StateManager)Activator.CreateInstance(typeof(StateManager), true);
        }

        [Fact]
        public void StateManagerCreditsPassedStatesAndMovesOnlyForward()
        {
            var manager = NewStateManager();
            int? percent = null;
            manager.PercentChanged += (sender, e) => percent = e.percent;

            // Preparation's 300 of the 809 shares left are credited whole: 37 %.
            manager.AdvanceState((int)StateManager.EnumeratedStates.FIRMWARE_DOWNLOAD_STATE);
            Assert.Equal(37, percent);
            Assert.Equal(6, manager.GetState());

            percent = null;
            manager.AdvanceState(4);
            manager.AdvanceState(6);
            Assert.Null(percent);
            Assert.Equal(6, manager.GetState());
            manager.Stop();
        }

        [Fact]
        public void StateManagerMovesThePercentWithDownloadedBytes()
        {
            var manager = NewStateManager();
            int? percent = null;
            manager.PercentChanged += (sender, e) => percent = e.percent;
            manager.AdvanceState(6);

            manager.ModifyStateMagnitude(6, 1000);
            manager.AdvanceStateProgress(6, 500);
            Assert.Equal(39, percent);
            manager.AdvanceStateProgress(6, 1000);
            Assert.Equal(41, percent);

            // Bytes of another state, or past the total, are dropped.
            percent = null;
            manager.AdvanceStateProgress(5, 100);
            manager.AdvanceStateProgress(6, 2000);
            Assert.Null(percent);
            manager.Stop();
        }

        [Fact]
        public void StateManagerStopsAtTheShutdownStateForAStatePastIt()
        {
            var manager = NewStateManager();
            var thread = new Thread(() => manager.AdvanceState(12)) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(5000));
            Assert.Equal((int)StateManager.EnumeratedStates.TOOL_SHUTDOWN_STATE, manager.GetState());
            manager.Stop();
        }

        static string Text(Form form, string control)
        {
            return form.Controls[control].Text;
        }

        [Fact]
        public void DetailedFormLogsEachStateAndClosesAfterSuccess()
        {
            using (var form = new FwUpdateUIForm())
            {
                int? closeAfter = null;
                form.CloseUI += (sender, e) => closeAfter = e.interval;

                form.SetStatus(1);
                form.SetStatus(4);
                Assert.Equal("Preparing device for download", Text(form, "status"));
                form.SetSuccess(65000);

                var log = Text(form, "StatusLogBox").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(4, log.Length);
                Assert.Matches(@"^\d+:\d\d:\d\d\.\d{3} \+ Initializing update utility$", log[0]);
                Assert.Matches(@"^\d+:\d\d:\d\d\.\d{3} ‒ Initializing update utility \(\d+ ms\)$", log[1]);
                Assert.Matches(@"^\d+:\d\d:\d\d\.\d{3} \+ Preparing device for download$", log[2]);
                Assert.Matches(@"^\d+:\d\d:\d\d\.\d{3} ‒ Preparing device for download \(\d+ ms\)$", log[3]);

                Assert.Equal("100%", Text(form, "PercentLabel"));
                Assert.Equal(100, ((ProgressBar)form.Controls["bytesDownloadedProgressBar"]).Value);
                Assert.Equal("Firmware update on your device successfully completed in 65 seconds", Text(form, "status"));
                Assert.Equal(10000, closeAfter);
            }
        }

        [Fact]
        public void DetailedFormShowsFailureUntilClicked()
        {
            using (var form = new FwUpdateUIForm())
            {
                bool closeAsked = false;
                form.CloseUI += (sender, e) => closeAsked = true;

                form.SetStatus(6);
                form.SetFailure(6, 5);

                Assert.Equal("error receiving update data. 5", Text(form, "status"));
                Assert.True(form.closeOnClick);
                Assert.False(closeAsked);
            }
        }

        [Fact]
        public void SimpleFormClosesAfterFailureUnlessRebootIsRequired()
        {
            using (var form = new FwUpdateUIFormSimple())
            {
                int? closeAfter = null;
                form.CloseUI += (sender, e) => closeAfter = e.interval;
                form.SetFailure(6, 5);
                Assert.Equal(3000, closeAfter);

                closeAfter = null;
                var query = new object[] { Message.Create(form.Handle, 0x11, IntPtr.Zero, IntPtr.Zero) };
                FwUpdateObserver.rebootRequired = true;
                try
                {
                    form.SetFailure(6, 12);
                    Assert.Null(closeAfter);

                    // With a reboot pending, the end of the session is let through and the close asked at once.
                    typeof(FwUpdateUIFormSimple).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, query);
                }
                finally
                {
                    FwUpdateObserver.rebootRequired = false;
                }
                Assert.Equal((IntPtr)1, ((Message)query[0]).Result);
                Assert.Equal(0, closeAfter);
            }
        }

        class Observer : ObserverBase
        {
            public Observer(IFwUpdateUI userInterface)
            {
                UserInterface = userInterface;
                applicationCloseTimer = new System.Timers.Timer();
            }
            public System.Timers.Timer CloseTimer { get { return applicationCloseTimer; } }
            public void Close(int interval) { HandleUICloseEvent(this, new ApplicationCloseEventArgs(interval)); }
            public void CloseTimed() { HandleUICloseEventTimed(this, new ApplicationCloseEventArgs(0)); }
            protected override bool CheckRegistryKey() { return true; }
            protected override void InitializeUIFields() { }
            protected override void Start() { }
            protected override void CloseApplication(object sender, System.Timers.ElapsedEventArgs e) { }
            protected override void DisplayFinalResults() { }
            protected override void Join() { }
        }

        [Fact]
        public void CloseRequestArmsTheCloseTimerWhileAnotherThreadHoldsTheUI()
        {
            using (var run = new ProgramRun())
            using (var form = new FwUpdateUIFormSimple())
            {
                run.Set("DisplayTime", 10000);
                Environment.SetEnvironmentVariable("REGISTRY_ROOT", run.Registry);
                var observer = new Observer(form);
                var held = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                var holder = new Thread(() => { lock (form) { held.Set(); release.Wait(); } });
                holder.Start();
                held.Wait();
                try
                {
                    observer.Close(3000);
                    Assert.Equal(3000, observer.CloseTimer.Interval);
                    observer.CloseTimed();
                    Assert.Equal(10000, observer.CloseTimer.Interval);
                    Assert.True(observer.CloseTimer.Enabled);
                }
                finally
                {
                    release.Set();
                    holder.Join();
                    observer.CloseTimer.Dispose();
                }
            }
        }

        [Fact]
        public void LogCleanupKeepsNineLogsWithTheNewOne()
        {
            string data = Path.Combine(Path.GetTempPath(), "fwui-logs-" + Guid.NewGuid().ToString("N"));
            string logs = Path.Combine(data, "Contoso Devices", "Logs", "FWDLUI");
            Directory.CreateDirectory(logs);
            for (int i = 0; i < 10; i++)
                File.WriteAllText(Path.Combine(logs, "FwUpdateUI_Log 2020-01-01_00.00.0" + i + ".txt"), "");
            string previous = Environment.GetEnvironmentVariable("PROGRAMDATA");
            try
            {
                Environment.SetEnvironmentVariable("PROGRAMDATA", data);
                ToolboxDebug.Initialize();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PROGRAMDATA", previous);
                ToolboxDebug.Initialize();
            }

            var names = Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(9, names.Length);
            Assert.Equal("FwUpdateUI_Log 2020-01-01_00.00.02.txt", names[0]);
            Assert.StartsWith("FwUpdateUI_Log " + DateTime.Now.Year, names[8]);
        }
    }
}
