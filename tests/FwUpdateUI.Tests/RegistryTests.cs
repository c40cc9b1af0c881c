using System;
using System.IO;
using System.Threading;
using Xunit;

namespace FwUpdateUI.Tests
{
    /// <summary>
    /// The registry rules, through the Windows stand-in loaded into the test host.
    /// </summary>
    public class RegistryTests
    {
        static RegistryTests()
        {
            ProgramRun.InitializeLog();
        }

        class Reader : RegistryReader
        {
            public RegistryKeyLite Key { get { return FwDownloadRegKey; } }
        }

        [Fact]
        public void ReaderReadsAMissingValueAsZero()
        {
            using (var run = new ProgramRun())
            {
                run.Set("State", 6);
                Environment.SetEnvironmentVariable("REGISTRY_ROOT", run.Registry);
                using (var reader = new Reader())
                {
                    Assert.Equal(6, reader.GetFwUpdateRegValue("State"));
                    Assert.Equal(0, reader.GetFwUpdateRegValue("UseFdt2Dll"));
                }
            }
        }

        [Fact]
        public void WatcherCallsItsHandlerForItsValueUntilExit()
        {
            using (var run = new ProgramRun())
            {
                run.Set("State", 1);
                run.Set("Error", 0);
                Environment.SetEnvironmentVariable("REGISTRY_ROOT", run.Registry);
                using (var reader = new Reader())
                {
                    var changed = new SemaphoreSlim(0);
                    IntPtr exit = NativeMethods.CreateEvent(IntPtr.Zero, true, false, null);
                    var watcher = new RegistryWatcher(reader.Key, "State", sender => changed.Release(), exit);
                    watcher.Start();
                    Thread.Sleep(500);

                    run.Set("Error", 5);
                    Assert.False(changed.Wait(1500));
                    run.Set("State", 4);
                    Assert.True(changed.Wait(5000));

                    NativeMethods.SetEvent(exit);
                    var joining = new Thread(watcher.Join);
                    joining.Start();
                    Assert.True(joining.Join(5000));
                    NativeMethods.CloseHandle(exit);
                }
            }
        }
    }
}
