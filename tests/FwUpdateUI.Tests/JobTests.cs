using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FwUpdateUI.Tests
{
    /// <summary>
    /// Each job run from the start as the firmware tool starts the program.
    /// </summary>
    public class JobTests
    {
        const string Window = "Positioning window at bottom-right of screen.";
        const string Started = "Starting watchers and timers.";
        const string SimpleSuccess = "Your device is now restarting and will be ready in a few minutes. If desired, you may now manually close this application.";
        const string Unrecoverable = "unrecoverable error. Recommended troubleshooting steps are:";

        static string Title(string text) { return "Changing window title to  \"" + text + "\""; }
        static string Text(string text) { return "Changing text to  \"" + text; }

        /// <summary>Waits for the watchers to be started and to listen.</summary>
        static void AwaitStart(ProgramRun run)
        {
            run.Await(Started);
            Thread.Sleep(700);
        }

        /// <summary>Asserts that the program is still running after the given time and ends within the next few seconds.</summary>
        static void AssertEndsAfter(ProgramRun run, int seconds, int code = 0)
        {
            Assert.Null(run.Exit(seconds - 1));
            Assert.Equal(code, run.Exit(seconds + 5));
        }

        [Fact]
        public void NoTaskExitsWithoutWindow()
        {
            using (var run = new ProgramRun())
            {
                run.Set("UpdateInProgress", 0);
                Assert.Equal(0, run.Start().Exit(20));
                Assert.Contains("Registry indicates that FDT is not performing a task the UI monitors.", run.Log);
                Assert.DoesNotContain(Window, run.Log);
            }
            using (var run = new ProgramRun())
            {
                Assert.Equal(0, run.Start().Exit(20));
                Assert.Contains("Could not find FwDownload key in native registry view", run.Log);
            }
        }

        [Fact]
        public void FirmwareUpdateWithoutUIExits()
        {
            using (var run = ProgramRun.Update(0))
            {
                Assert.Equal(0, run.Start().Exit(20));
                Assert.Contains("Registry set to not use a UI. Quitting.", run.Log);
                Assert.DoesNotContain(Window, run.Log);
            }
        }

        [Fact]
        public void FirmwareUpdateWithMissingValueFails()
        {
            using (var run = ProgramRun.Update(1, "TotalBytes"))
            {
                Assert.Equal(1, run.Start().Exit(20));
                Assert.Contains("Missing Registry key or value. Exiting.", run.Log);
            }
        }

        [Fact]
        public void SimpleWindowFollowsTheUpdateToSuccess()
        {
            using (var run = ProgramRun.Update(1).With("CallaRex", "fdt").Start())
            {
                AwaitStart(run);
                Assert.Contains(Window, run.Log);
                run.Set("State", 4);
                // Preparation is a timed state: the percent moves on its own.
                run.Await(Title("1%"));
                run.Await(Text("Downloading firmware, this may take 1 minutes."));
                run.Set("State", 6);
                run.Await(Title("37%"));
                run.Set("TotalBytes", 1000);
                run.Await("Detected change of download size");
                run.Set("BytesDownloaded", 500);
                run.Await(Title("39%"));
                run.Set("UpdateInProgress", 0);
                run.Await(Text(SimpleSuccess));
                Assert.Contains(Title("100%"), run.Log);
                AssertEndsAfter(run, 3);
                // The power request keeps the system from sleeping during the update.
                Assert.Contains("PowerSetRequest(SystemRequired)", run.Errors);
            }
        }

        [Fact]
        public void SimpleWindowShowsTheErrorCodeAndEnds()
        {
            using (var run = ProgramRun.Update(3).With("CallaRex", "fdt").Start())
            {
                AwaitStart(run);
                run.Set("Error", 5);
                run.Set("UpdateInProgress", 0);
                run.Await(Text("Update failed (Error 5)."));
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void DetailedWindowFollowsTheUpdateToSuccess()
        {
            using (var run = ProgramRun.Update(2).With("CallaRex", "fdt"))
            {
                run.Set("UpdateTime", 65000);
                run.Start();
                AwaitStart(run);
                Assert.Contains(Window, run.Log);
                run.Set("State", 6);
                run.Await(" + Downloading firmware image\" to status log.");
                run.Await("Changing progress bar position to 37%");
                run.Await("Changing percent label to  \"37%\"");
                run.Set("FileCount", 3);
                run.Await("Changing file count string to  \"3 files updated\"");
                run.Set("TotalBytes", 1000);
                run.Await("Changing byte count to  \"0/1000 bytes\"");
                run.Set("BytesDownloaded", 500);
                run.Await("Changing byte count to  \"500/1000 bytes\"");
                run.Await(Title("39%"));
                run.Set("DownloadTime", 4000);
                run.Await("Changing byte count to  \"Device displayed new firmware at 1000 bytes/s, measured every 4 seconds.\"");
                run.Set("State", 8);
                run.Await("Changing status to  \"Finalizing installation\"");
                Assert.Matches("Appending \"[0-9:.]+ ‒ Downloading firmware image \\(\\d+ ms\\)\" to status log.", run.Log);
                run.Await(" + Finalizing installation\" to status log.");
                run.Set("UpdateInProgress", 0);
                run.Await("Changing status to  \"Firmware update on your device successfully completed in 65 seconds\"");
                Assert.Contains("Changing percent label to  \"100%\"", run.Log);
                AssertEndsAfter(run, 10);
            }
        }

        [Fact]
        public void DetailedWindowKeepsTheErrorUntilClicked()
        {
            using (var run = ProgramRun.Update(2).With("CallaRex", "fdt").Start())
            {
                AwaitStart(run);
                run.Set("State", 6);
                run.Await(" + Downloading firmware image\" to status log.");
                run.Set("Error", 5);
                run.Set("UpdateInProgress", 0);
                run.Await("Changing status to  \"error receiving update data. 5\"");
                Assert.Null(run.Exit(4));

                // A click on the window's margin, beside its controls.
                var click = Process.Start("xdotool", "search --name ^37%$ mousemove --window %1 4 4 click 1");
                click.WaitForExit();
                Assert.Equal(0, run.Exit(10));
                Assert.Contains("Detected a click, and window is set to close when clicked.", run.Log);
            }
        }

        [Fact]
        public void UnrecoverableStateStopsTheProgress()
        {
            using (var run = ProgramRun.Update(1).With("CallaRex", "fdt").Start())
            {
                AwaitStart(run);
                run.Set("State", 4);
                run.Await(Title("1%"));
                run.Set("State", 12);
                run.Await(Text(Unrecoverable));
                int length = run.Log.Length;
                Thread.Sleep(1500);
                Assert.DoesNotContain("Percent changed", run.Log.Substring(length));
                // The update stays in progress past the 3 s close, so the window is reset with State 12.
                run.Await("Resetting states for new FW update.");
                Thread.Sleep(1000);
                run.Set("Error", 9);
                run.Set("UpdateInProgress", 0);
                Assert.Equal(0, run.Exit(10));
                Assert.True(Regex.Matches(run.Log, "Attempted to increment state beyond defined states.").Count <= 1);
            }
        }

        [Fact]
        public void LostServiceShowsTheErrorAndEnds()
        {
            using (var run = ProgramRun.Update(1).With("fdt"))
            {
                run.Set("Error", 5);
                run.Start();
                run.Await("CallaRex is not running. Shutting down.");
                run.Await(Text("Update failed (Error 5)."));
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void LostToolShowsTheCrashAndEnds()
        {
            using (var run = ProgramRun.Update(1).With("CallaRex").Start())
            {
                run.Await("Neither FDT nor FDT2 is running. Shutting down.");
                run.Await(Text("Oops. Something went wrong."));
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void ToolIsNotCheckedWhenTheDllIsUsed()
        {
            using (var run = ProgramRun.Update(1).With("CallaRex"))
            {
                run.Set("UseFdt2Dll", 1);
                run.Start();
                run.Await("Found CallaRex process", 10);
                Assert.DoesNotContain("Performing check for FDT process", run.Log);
                run.Set("UpdateInProgress", 0);
                run.Await(Text(SimpleSuccess));
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void NextUpdateResetsTheWindow()
        {
            using (var run = ProgramRun.Update(1).With("CallaRex", "fdt").Start())
            {
                AwaitStart(run);
                run.Set("State", 6);
                run.Await(Title("37%"));
                run.Set("UpdateInProgress", 0);
                run.Await(Text(SimpleSuccess));
                run.Set("State", 1);
                run.Set("UpdateInProgress", 1);
                run.Await("Detected another FW update.");
                int reset = run.Log.LastIndexOf("Resetting states for new FW update.");
                run.Await(Title("0%"), from: reset);
                Thread.Sleep(700);
                run.Set("State", 6);
                run.Await(Title("37%"), from: reset);
                run.Set("UpdateInProgress", 0);
                run.Await(Text(SimpleSuccess), from: reset);
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void RebootRequiredKeepsTheWindowOpen()
        {
            using (var run = ProgramRun.Update(1).With("CallaRex", "fdt"))
            {
                run.Set("Error", 12);
                run.Start();
                run.Await(Text(SimpleSuccess));
                Assert.Contains("Firmware detected reboot required.", run.Log);
                Assert.Null(run.Exit(6));
            }
        }

        [Fact]
        public void ResetShowsSuccessAndEnds()
        {
            using (var run = new ProgramRun().With("CallaRex", "fdt"))
            {
                run.Set("UpdateInProgress", 2);
                run.Set("UIMode", 2);
                run.Start();
                AwaitStart(run);
                Assert.Contains(Title("Air Card Update In Progress"), run.Log);
                run.Set("UpdateInProgress", 0);
                run.Await(Title(SimpleSuccess));
                run.Await(Text(SimpleSuccess));
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void ResetShowsTheErrorCodeAndEnds()
        {
            using (var run = new ProgramRun().With("CallaRex", "fdt"))
            {
                run.Set("UpdateInProgress", 2);
                run.Set("UIMode", 1);
                run.Start();
                AwaitStart(run);
                run.Set("Error", 5);
                run.Set("UpdateInProgress", 0);
                run.Await(Text("Update failed (Error 5)."));
                AssertEndsAfter(run, 3);
            }
        }

        [Fact]
        public void ResetWithoutUIExits()
        {
            using (var run = new ProgramRun())
            {
                run.Set("UpdateInProgress", 2);
                Assert.Equal(0, run.Start().Exit(20));
                Assert.Contains("Registry set to not use a UI. Quitting.", run.Log);
                Assert.DoesNotContain(Window, run.Log);
            }
        }

        [Fact]
        public void MessageDisplayShowsTheUnrecoverableErrorForItsTime()
        {
            using (var run = ProgramRun.Update(1))
            {
                run.Set("UpdateInProgress", 3);
                run.Set("Error", 13);
                run.Start();
                run.Await(Text(Unrecoverable));
                AssertEndsAfter(run, 5);
            }
        }

        [Fact]
        public void MessageDisplayWithoutMessageOrValueFails()
        {
            using (var run = ProgramRun.Update(1))
            {
                run.Set("UpdateInProgress", 3);
                Assert.Equal(1, run.Start().Exit(20));
                Assert.Contains("Application set to Message Mode but no error or message to display", run.Log);
                Assert.DoesNotContain(Window, run.Log);
            }
            using (var run = ProgramRun.Update(1, "UpdateTime"))
            {
                run.Set("UpdateInProgress", 3);
                run.Set("Error", 13);
                Assert.Equal(1, run.Start().Exit(20));
                Assert.Contains("Missing Registry key or value. Exiting.", run.Log);
            }
        }

        [Fact]
        public void MessageDisplayFollowsTheNextUpdate()
        {
            using (var run = ProgramRun.Update(1).With("fdt"))
            {
                run.Set("UpdateInProgress", 3);
                run.Set("Error", 13);
                run.Set("DisplayTime", 3000);
                run.Start();
                run.Await(Text(Unrecoverable));
                run.Set("Error", 0);
                run.Set("UpdateInProgress", 1);
                run.Await("Detected another FW update.");
                run.Await("CallaRex is not running. Shutting down.", 10);
                run.Await(Text("Update failed (Error 0)."));
                AssertEndsAfter(run, 3);
            }
        }
    }
}
